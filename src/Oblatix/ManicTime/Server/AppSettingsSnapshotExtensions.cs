using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// Typed access to fixed root keys of the settings, read from a snapshot and written through an
/// updater under the same key, so each Set matches its Get. Client settings and deployment content
/// fall back to new empty objects when the stored value comes back null; authenticationType has no
/// fallback.
/// </summary>
public static class AppSettingsSnapshotExtensions
{
    public static string AuthenticationType(this IGlobalAppSettingsSnapshot settings) => settings.Get<string>("authenticationType");

    public static ClientSettings.Dto.ClientSettings GetClientSettings(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<ClientSettings.Dto.ClientSettings>("clientSettings") ?? new ClientSettings.Dto.ClientSettings();

    public static void SetClientSettings(this AppSettingsUpdater updater, ClientSettings.Dto.ClientSettings clientSettings) =>
        updater.Set("clientSettings", clientSettings);

    public static DeploymentFileDto GetDeploymentContent(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<DeploymentFileDto>("deploymentContent") ?? new DeploymentFileDto();

    public static void SetDeploymentContent(this AppSettingsUpdater updater, DeploymentFileDto deployment) =>
        updater.Set("deploymentContent", deployment);
}
