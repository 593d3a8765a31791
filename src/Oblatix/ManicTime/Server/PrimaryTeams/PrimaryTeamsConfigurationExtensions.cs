/*
 * Registers the observer, the updater and the scheduler as Autofac singletons. Every consumer
 * therefore shares one scheduler and one subscription state.
 */
using Autofac;


namespace Oblatix.ManicTime.Server.PrimaryTeams;

public static class PrimaryTeamsConfigurationExtensions
{
	public static ContainerBuilder RegisterPrimaryTeams(this ContainerBuilder builder)
	{
		builder.RegisterType<PrimaryTeamSavedObserver>().SingleInstance();
		builder.RegisterType<PrimaryTeamUpdater>().SingleInstance();
		builder.RegisterType<PrimaryTeamUpdaterScheduler>().SingleInstance();
		return builder;
	}
}
