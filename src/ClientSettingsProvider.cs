/// <summary>
/// Looks up the details of a licence key; null when the key is not valid.
/// </summary>
internal abstract class ClientSettingsProvider
{
    public abstract LicenseDetails? ValidateLicense(string productName, string licenseKey);
}
