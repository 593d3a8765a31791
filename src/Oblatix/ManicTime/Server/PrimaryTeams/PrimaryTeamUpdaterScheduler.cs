using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

/// <summary>
/// Runs the updater once after a delay; a newer schedule replaces one still waiting, and runs never
/// overlap.
/// </summary>
public class PrimaryTeamUpdaterScheduler
{
	private readonly PrimaryTeamUpdater _primaryTeamUpdater;
	private readonly ILogger<PrimaryTeamUpdaterScheduler> _logger;
	private readonly object _syncRoot = new();
	private CancellationTokenSource _pending = new();
	private Task _lastRun = Task.CompletedTask;

	public PrimaryTeamUpdaterScheduler(PrimaryTeamUpdater primaryTeamUpdater, ILogger<PrimaryTeamUpdaterScheduler> logger)
	{
		_primaryTeamUpdater = primaryTeamUpdater;
		_logger = logger;
	}

	public void Schedule(TimeSpan delay)
	{
		lock (_syncRoot)
		{
			_pending.Cancel();
			_pending = new CancellationTokenSource();
			_lastRun = RunAsync(_lastRun, delay, _pending.Token);
		}
	}

	/// <summary>
	/// Cancels what waits and waits for a run under way.
	/// </summary>
	public Task StopAsync()
	{
		lock (_syncRoot)
		{
			_pending.Cancel();
			return _lastRun;
		}
	}

	private async Task RunAsync(Task previousRun, TimeSpan delay, CancellationToken cancellationToken)
	{
		var delayed = await Task.Delay(delay, cancellationToken).ContinueWith(a => !a.IsCanceled, TaskScheduler.Default).ConfigureAwait(false);
		await previousRun.ConfigureAwait(false);
		if (!delayed)
		{
			return;
		}

		try
		{
			await _primaryTeamUpdater.UpdateAsync(CancellationToken.None).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Updating primary teams failed");
		}
	}
}
