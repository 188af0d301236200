using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

/// <summary>
/// Runs the updater once after the last requested delay; runs never overlap.
/// </summary>
public class PrimaryTeamUpdaterScheduler(PrimaryTeamUpdater primaryTeamUpdater)
{
	private readonly object _syncRoot = new();
	private readonly CancellationTokenSource _stopped = new();
	private Timer? _timer;
	private Task _running = Task.CompletedTask;

	public void Schedule(TimeSpan delay)
	{
		lock (_syncRoot)
		{
			if (_stopped.IsCancellationRequested)
			{
				return;
			}
			_timer ??= new Timer(_ => Run());
			_timer.Change(delay, Timeout.InfiniteTimeSpan);
		}
	}

	public async Task StopAsync()
	{
		Task running;
		lock (_syncRoot)
		{
			_stopped.Cancel();
			_timer?.Dispose();
			running = _running;
		}
		await running.ConfigureAwait(false);
	}

	private void Run()
	{
		lock (_syncRoot)
		{
			if (!_stopped.IsCancellationRequested)
			{
				_running = _running.ContinueWith(_ => UpdateAsync(), TaskScheduler.Default).Unwrap();
			}
		}
	}

	private async Task UpdateAsync()
	{
		try
		{
			await primaryTeamUpdater.UpdateAsync(_stopped.Token).ConfigureAwait(false);
		}
		catch (Exception exception)
		{
			ApplicationLog.WriteError(exception);
		}
	}
}
