/*
 * Starts primary-team upkeep with the host. It schedules a first run ten seconds after startup,
 * then subscribes so that team saves trigger further runs. Stopping undoes these in reverse order.
 */
using Oblatix.ManicTime.Shared.StartupServices;
using System.Threading.Tasks;
using System.Threading;
using System;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public class PrimaryTeamsStartupService : IStartupService
{
	private readonly PrimaryTeamUpdaterScheduler _primaryTeamUpdaterScheduler;
	private readonly PrimaryTeamSavedObserver _primaryTeamSavedObserver;

    public PrimaryTeamsStartupService(PrimaryTeamUpdaterScheduler primaryTeamUpdaterScheduler, PrimaryTeamSavedObserver primaryTeamSavedObserver)
    {
        _primaryTeamUpdaterScheduler = primaryTeamUpdaterScheduler;
        _primaryTeamSavedObserver = primaryTeamSavedObserver;
    }

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
	{
		_primaryTeamUpdaterScheduler.Schedule(TimeSpan.FromSeconds(10));
		_primaryTeamSavedObserver.Start();
		return Task.FromResult(StartupServiceStartResult.Success);
	}

    public async Task StopAsync(CancellationToken cancellationToken)
    {
		// Unsubscribing before awaiting the scheduler's stop keeps new team saves from scheduling
		// work while the scheduler shuts down.
		_primaryTeamSavedObserver.Stop();
		await _primaryTeamUpdaterScheduler.StopAsync();
	}
}
