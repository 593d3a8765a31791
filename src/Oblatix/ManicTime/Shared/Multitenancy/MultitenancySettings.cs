using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Multitenancy;

public class MultitenancySettings : IMultitenancySettings
{
    private readonly GlobalAppSettings _globalAppSettings;

    public MultitenancySettings(GlobalAppSettings globalAppSettings)
    {
        _globalAppSettings = globalAppSettings;
    }

    /// <summary>
    /// Calls GetSnapshot on every read rather than caching the value.
    /// </summary>
    public bool Enabled => _globalAppSettings.GetSnapshot().MultitenancyEnabled();
}
