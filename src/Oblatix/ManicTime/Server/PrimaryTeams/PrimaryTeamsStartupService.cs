/*
 * Starts primary-team upkeep at startup. It schedules a first updater run ten seconds out and
 * begins reacting to team saves. On shutdown it unsubscribes and then waits for the scheduler to
 * stop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public class PrimaryTeamsStartupService : IStartupService
{
	private readonly PrimaryTeamUpdaterScheduler _primaryTeamUpdaterScheduler;
	private readonly PrimaryTeamSavedObserver _primaryTeamSavedObserver;


	public PrimaryTeamsStartupService(PrimaryTeamUpdaterScheduler primaryTeamUpdaterScheduler,
		PrimaryTeamSavedObserver primaryTeamSavedObserver)
	{
		_primaryTeamUpdaterScheduler = primaryTeamUpdaterScheduler;
		_primaryTeamSavedObserver = primaryTeamSavedObserver;
	}


	public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
	{
		_primaryTeamUpdaterScheduler.Schedule(TimeSpan.FromSeconds(10));
		_primaryTeamSavedObserver.Start();

		// Success is reported at once, without waiting for the scheduled run.
		return Task.FromResult(StartupServiceStartResult.Success);
	}


	public async Task StopAsync(CancellationToken cancellationToken)
	{
		// Unsubscribing first keeps team-save events from scheduling new runs while the scheduler
		// is stopping.
		_primaryTeamSavedObserver.Stop();
		await _primaryTeamUpdaterScheduler.StopAsync();
	}
}
