using System;

/// <summary>
/// A license key.
/// </summary>
/// <param name="Kind">The kind of the license key.</param>
/// <param name="Code">The key code.</param>
/// <param name="Suffix">The key suffix.</param>
internal record LicenseKey(LicenseKind Kind, string Code, string Suffix)
{
    /// <summary>
    /// The empty license key.
    /// </summary>
    public static readonly LicenseKey Empty = new(LicenseKind.Free, null, null);

    /// <summary>
    /// Code and suffix are trimmed once at construction, so whitespace around them never reaches
    /// comparisons or encoding.
    /// </summary>
    public string Code { get; } = Code?.Trim();

    public string Suffix { get; } = Suffix?.Trim();

    /// <summary>
    /// Creates a paid license key.
    /// </summary>
    /// <param name="code">The key code.</param>
    /// <param name="suffix">The key suffix.</param>
    /// <returns>The license key.</returns>
    public static LicenseKey Create(string code, string suffix)
    {
        return new LicenseKey(LicenseKind.Paid, code, suffix);
    }

    /// <summary>
    /// Converts the license key from an encoded <see cref="string"/>.
    /// </summary>
    /// <param name="license">The encoded license key.</param>
    /// <returns>The parsed license key.</returns>
    public static LicenseKey Parse(string license)
    {
        if (string.IsNullOrWhiteSpace(license))
        {
            // Null signals "no license set", distinct from a free license, and callers treat it as
            // unlicensed.
            return null;
        }

        // A fixed marker string denotes a free license with no code or suffix.
        if (license == StringTable.Get(29429))
        {
            return new LicenseKey(LicenseKind.Free, null, null);
        }

        // Anything else is taken as code and suffix joined by a separator; input lacking the
        // separator throws on split[1], and any text after a second separator is dropped.
        var split = license.Split(StringTable.Get(29427), StringSplitOptions.None);
        return new LicenseKey(LicenseKind.Paid, split[0], split[1]);
    }

    /// <summary>
    /// Encodes the license key to a <see cref="string"/>.
    /// </summary>
    /// <returns>The encoded license key.</returns>
    public string ToKeyString()
    {
        if (Kind == LicenseKind.Free)
        {
            return StringTable.Get(29393);
        }

        if (Kind == LicenseKind.Paid)
        {
            // A paid key missing either part cannot be encoded and falls through to the empty
            // string.
            if (!string.IsNullOrEmpty(Code) && !string.IsNullOrEmpty(Suffix))
            {
                return Code + StringTable.Get(29419) + Suffix;
            }
        }

        return string.Empty;
    }
}
