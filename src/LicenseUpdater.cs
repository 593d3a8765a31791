/*
 * Checks a license key and stores it in two places: a deployment file and the global client
 * settings. UpdateLicenseAsync first rejects a paid key that the client settings provider cannot
 * validate. It then writes a licensing DTO through DeploymentFileHelper. Finally it opens a
 * global-scope updater, replaces the Global settings with a copy that holds the same DTO, and
 * commits.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

internal class LicenseUpdater
{
    private readonly GlobalAppSettings globalAppSettings;
    private readonly ClientSettingsProvider clientSettingsProvider;
    
    public LicenseUpdater(GlobalAppSettings globalAppSettings, ClientSettingsProvider clientSettingsProvider)
    {
        this.globalAppSettings = globalAppSettings;
        this.clientSettingsProvider = clientSettingsProvider;
    }
    
    public async Task UpdateLicenseAsync(LicenseKey licenseKey, CancellationToken ct = default)
    {
        // Only paid keys are checked before saving; an unresolvable key throws so nothing is
        // stored.
        if (licenseKey.Kind == LicenseKind.Paid)
        {
            var details = this.clientSettingsProvider.ValidateLicense(licenseKey.Code, licenseKey.Suffix);
            if (details == null)
            {
                throw new InvalidOperationException("<unreadable>");
            }
        }

        var licensing = new ClientSettingsLicensingDto()
        {
            License = licenseKey.ToKeyString(),
        };
        // The file is written before the updater is requested, so it is already on disk if
        // acquiring or committing the settings is cancelled.
        DeploymentFileHelper.SaveLicense(licensing);

        using var updater = await this.globalAppSettings.GetUpdaterForGlobalScopeAsync(ct).ConfigureAwait(false);
        var clientSettings = updater.GetClientSettings();
        // The with-expression copies the settings and replaces only Global, so every other client
        // setting is carried over unchanged.
        updater.SetClientSettings(clientSettings with
        {
            Global = new DynamicSettings(clientSettings.Global).Update("<unreadable>", licensing).Serialize(),
        });
        await updater.CommitAsync(
            ct).ConfigureAwait(false);
    }
}
