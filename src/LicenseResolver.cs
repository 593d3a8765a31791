/*
 * Turns the globally stored license into an ApiKeyConfiguration. It reads the global client
 * settings and passes their licensing section to DeploymentFileHelper.ApplyDeploymentSettings. It
 * then parses that section's license string, returning the fixed free configuration for a free
 * key. A paid key's code and suffix go to the client settings provider for validation. Null comes
 * back when no license is stored or validation yields null.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Server.ClientSettings.Dto;

internal class LicenseResolver
{
    private readonly GlobalAppSettings _globalAppSettings;

    private readonly ClientSettingsProvider _clientSettingsProvider;

    public LicenseResolver(GlobalAppSettings globalAppSettings, ClientSettingsProvider clientSettingsProvider)
    {
        _globalAppSettings = globalAppSettings;
        _clientSettingsProvider = clientSettingsProvider;
    }

    public ApiKeyConfiguration GetLicense()
    {
        var clientSettingsDto = _globalAppSettings.GetSnapshotForGlobalScope(null, false).GetClientSettings().DeserializeGlobal();
        var licensingDto = clientSettingsDto?.Licensing;
        DeploymentFileHelper.ApplyDeploymentSettings(licensingDto);
        var storedLicense = LicenseKey.Parse(
            licensingDto?.License);

        // LicenseKey.Parse gives null for a null, empty or whitespace-only license string.
        if (storedLicense == null)
        {
            return null;
        }

        if (storedLicense.Kind == LicenseKind.Free)
        {
            return ApiKeyConfiguration.FreeLicenseKey;
        }

        // Only paid keys reach here.
        var licenseDetails = _clientSettingsProvider.ValidateLicense(storedLicense.Code, storedLicense.Suffix);
        if (licenseDetails == null)
        {
            return null;
        }

        return new ApiKeyConfiguration(storedLicense, licenseDetails);
    }
}
