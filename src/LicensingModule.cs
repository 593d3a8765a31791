/*
 * Registers LicenseResolver and LicenseUpdater with Autofac as single instances, so each container
 * shares one of each.
 */
using Autofac;

public class LicensingModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<LicenseResolver>().SingleInstance();
        builder.RegisterType<LicenseUpdater>().SingleInstance();
    }
}
