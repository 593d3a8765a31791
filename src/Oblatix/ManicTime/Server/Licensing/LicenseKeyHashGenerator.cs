using System;
using System.Security.Cryptography;

namespace Oblatix.ManicTime.Server.Licensing
{
    /// <summary>
    ///     Generator for license key hashes.
    /// </summary>
    public static class LicenseKeyHashGenerator
    {
        /// <summary>
        ///     Generates the hash of a given license key.
        /// </summary>
        /// <param name="licenseKey">The license key.</param>
        /// <returns>The license key hash.</returns>
        public static string GenerateHash(string licenseKey)
        {
            // The key is hashed as UTF-8 bytes and returned as Base64, so equal keys always yield
            // equal strings.
            return Convert.ToBase64String(
                MD5.HashData(System.Text.Encoding.UTF8.GetBytes(licenseKey)));
        }
    }
}
