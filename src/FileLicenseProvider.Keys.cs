using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;

/// <summary>
/// A key is the DES-encrypted record key, the days it is valid for and its data.
/// </summary>
internal partial class FileLicenseProvider
{
    static byte[] tsj(string description, int level) => SHA256.HashData(Encoding.UTF8.GetBytes(description + level))[..7];

    string tsm(EncryptedSettings info, byte[] key, byte[] data, int expireDays) =>
        EncryptToString([.. PadKey(key), .. BitConverter.GetBytes(expireDays), .. data], info.Kind);

    LicenseInfo __n0c9f7be7687e1dd140a43c90(string licenseKey, LicenseContext context, Type type)
    {
        string filename = null;
        return __n0c9f7be7687e1dd140a43c90(licenseKey, context.UsageMode, false, ref filename);
    }

    /// <summary>
    /// Gives null for a key that doesn't decrypt to the current record's key; with returnData set,
    /// the key's data is handed back in filename.
    /// </summary>
    LicenseInfo __n0c9f7be7687e1dd140a43c90(string licenseKey, LicenseUsageMode usageMode, bool returnData, ref string filename)
    {
        if (string.IsNullOrWhiteSpace(licenseKey) || currentRecord == null)
        {
            return null;
        }

        try
        {
            var bytes = DecryptToBytes(licenseKey, currentRecord.Kind);
            var key = PadKey(tsj(currentRecord.Description, currentRecord.Level));
            if (bytes.Length < key.Length + 4 || !bytes.AsSpan(0, key.Length).SequenceEqual(key))
            {
                return null;
            }

            var data = Encoding.UTF8.GetString(bytes, key.Length + 4, bytes.Length - key.Length - 4);
            if (returnData)
            {
                filename = data;
            }

            return new LicenseInfo(licenseKey, data);
        }
        catch (Exception exception) when (exception is CryptographicException or ArgumentException or FormatException)
        {
            logger.LogWarning(exception, "The licence key was refused.");
            return null;
        }
    }
}
