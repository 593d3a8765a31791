/*
 * Autofac registrations that point KeyManagementOptions.XmlRepository at a
 * ManicTimeXmlKeyRepository, so data protection keeps its keys through that repository.
 */
using Autofac;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.Extensions.Options;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime;

/// <summary>
/// Keeps the data protection keys of sign-in in the data folder.
/// </summary>
public class ManicTimeAuthenticationModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<ManicTimeXmlKeyRepository>().As<IXmlRepository>().SingleInstance();
        builder.Register(c =>
        {
            // Both registrations are single instances, so the options and every other consumer
            // share one repository.
            var repository = c.Resolve<IXmlRepository>();
            return new ConfigureOptions<KeyManagementOptions>(a => a.XmlRepository = repository);
        }).As<IConfigureOptions<KeyManagementOptions>>().SingleInstance();
    }
}
