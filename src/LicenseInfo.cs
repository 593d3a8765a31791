using System.ComponentModel;

/// <summary>
/// A licence key that passed the check, with the data it carries.
/// </summary>
internal class LicenseInfo : License
{
    /// <summary>
    /// The key's data.
    /// </summary>
    public readonly string vzq;

    public LicenseInfo(string licenseKey, string data)
    {
        LicenseKey = licenseKey;
        vzq = data;
    }

    public override string LicenseKey { get; }

    public override void Dispose()
    {
    }
}
