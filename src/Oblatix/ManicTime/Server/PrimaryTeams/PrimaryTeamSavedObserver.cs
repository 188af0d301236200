/*
 * Turns each TeamSaved event into a request to run the primary-team updater one second later.
 * Start subscribes once and does nothing while already subscribed. Stop disposes the subscription
 * and clears it, so a later Start subscribes again.
 */
using System;
using System.Reactive.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public class PrimaryTeamSavedObserver
{
	private readonly IObservable<TeamSaved> _teamSavedObservable;
	private readonly PrimaryTeamUpdaterScheduler _primaryTeamUpdaterScheduler;
	private IDisposable? _subscription;


	public PrimaryTeamSavedObserver(IObservable<TeamSaved> teamSavedObservable,
		PrimaryTeamUpdaterScheduler primaryTeamUpdaterScheduler)
	{
		_teamSavedObservable = teamSavedObservable;
		_primaryTeamUpdaterScheduler = primaryTeamUpdaterScheduler;
	}


	public void Start()
	{
		if (_subscription != null)
		{
			return;
		}

		// ObserveOn hands notifications to the task pool, so scheduling does not run on the
		// publisher's thread.
		_subscription = _teamSavedObservable.ObserveOn(Schedulers.TaskPool).Subscribe(_ =>
		{
			_primaryTeamUpdaterScheduler.Schedule(TimeSpan.FromSeconds(1));
		});
	}


	public void Stop()
	{
		_subscription?.Dispose();
		_subscription = null;
	}
}
