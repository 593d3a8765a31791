/*
 * Asks the primary-team updater scheduler for a run one second after each saved team. Callbacks
 * run on the task pool rather than on the thread that raised the save. Start subscribes at most
 * once, and Stop disposes and clears the subscription so a later Start subscribes again.
 */
using System.Reactive.Linq;
using static Oblatix.ManicTime.Shared.Schedulers;
using Oblatix.ManicTime.Shared.Teams;
using System;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public class PrimaryTeamSavedObserver
{
	private readonly IObservable<TeamSaved> _teamSavedObservable;
	private readonly PrimaryTeamUpdaterScheduler _primaryTeamUpdaterScheduler;
	private IDisposable? _subscription;

	public PrimaryTeamSavedObserver(IObservable<TeamSaved> teamSavedObservable, PrimaryTeamUpdaterScheduler primaryTeamUpdaterScheduler)
	{
		_teamSavedObservable = teamSavedObservable;
		_primaryTeamUpdaterScheduler = primaryTeamUpdaterScheduler;
	}

	public void Start()
	{
		if (_subscription is not null)
			return;

		_subscription = _teamSavedObservable.ObserveOn(TaskPool).Subscribe(a => _primaryTeamUpdaterScheduler.Schedule(TimeSpan.FromSeconds(1)));
	}

	public void Stop()
	{
		_subscription?.Dispose();
		_subscription = default;
	}
}
