/*
 * Registers the provider and validator as single shared instances, exposing the validator as
 * ClientSettingsProvider.
 */
using Autofac;
using Microsoft.Extensions.Logging;

internal class LicenseServicesModule : Module
{
	protected override void Load (ContainerBuilder builder)
	{
		builder.RegisterType<FileLicenseProvider> ().SingleInstance ();
		builder.RegisterType<KeyLicenseValidator> ().As<ClientSettingsProvider> ().SingleInstance ();
	}
}
