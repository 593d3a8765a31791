/// <summary>
/// The licence in force, with the settings it grants.
/// </summary>
internal class ApiKeyConfiguration
{
    public ApiKeyConfiguration(LicenseKey key, LicenseDetails details)
        : this(new ApiKeySettings(LicensePlan.Fixed, key.ToKeyString(), details.MaxUsers))
    {
    }

    private ApiKeyConfiguration(ApiKeySettings settings)
    {
        Settings = settings;
    }

    public static ApiKeyConfiguration FreeLicenseKey { get; } = new(new ApiKeySettings(LicensePlan.Free, LicenseKey.Empty.ToKeyString(), null));

    public ApiKeySettings Settings { get; }
}
