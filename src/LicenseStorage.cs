/*
 * Static helpers of the licence check: RSA key pairs written to and read from XML elements, key
 * bytes turned into text and back, and licence files read or deleted beside an assembly. Key text
 * is Base64 or Base32 over FileLicenseProvider.KeyAlphabet; text written by ttx decodes through
 * tty to the same bytes, because the zero bits padded onto the last character are fewer than eight
 * and tty drops them.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

/// <summary>
/// Key pairs, key text and licence files of the licence check.
/// </summary>
internal static partial class LicenseStorage
{
    internal static RSACryptoServiceProvider ttz() => new();

    /// <summary>
    /// With includePrivateData set, the element also carries the private key.
    /// </summary>
    internal static void ttr(RSACryptoServiceProvider rsa, XmlWriter writer, string elementName, bool includePrivateData) =>
        writer.WriteElementString(elementName, rsa.ToXmlString(includePrivateData));

    /// <summary>
    /// Replaces the provider's key with the one stored in the element.
    /// </summary>
    internal static void tts(RSACryptoServiceProvider rsa, XmlReader reader, string elementName) =>
        rsa.FromXmlString(reader.ReadElementString(elementName));

    internal static byte[] ttp(XmlReader reader, string elementName) => Convert.FromBase64String(reader.ReadElementString(elementName));

    /// <summary>
    /// Passing false selects PKCS#1 v1.5 padding instead of OAEP.
    /// </summary>
    internal static byte[] tua(RSACryptoServiceProvider rsa, byte[] data) => rsa.Encrypt(data, false);

    /// <summary>
    /// The three key characters that stand for a product name.
    /// </summary>
    internal static string ttm(string productName) =>
        new(SHA256.HashData(Encoding.UTF8.GetBytes(productName)).Take(3).Select(a => FileLicenseProvider.KeyAlphabet[a % 32]).ToArray());

    /// <summary>
    /// Takes five bits at a time from the front; one byte 0xFF gives alphabet indices 31, then 28
    /// for its last three bits padded with zeros.
    /// </summary>
    internal static string ttx(byte[] data, KeyEncoding encoding)
    {
        if (encoding == KeyEncoding.Base64)
        {
            return Convert.ToBase64String(data);
        }

        var text = new StringBuilder();
        int buffer = 0, bits = 0;
        foreach (var value in data)
        {
            buffer = (buffer << 8) | value;
            for (bits += 8; bits >= 5; bits -= 5)
            {
                text.Append(FileLicenseProvider.KeyAlphabet[(buffer >> (bits - 5)) & 31]);
            }

            // Keeps only the bits not yet written, so the buffer stays under 13 bits.
            buffer &= (1 << bits) - 1;
        }

        // The last partial group is padded with zero bits on the right.
        if (bits > 0)
        {
            text.Append(FileLicenseProvider.KeyAlphabet[(buffer << (5 - bits)) & 31]);
        }

        return text.ToString();
    }

    /// <summary>
    /// Upper-cases the text first and throws FormatException on a character outside the alphabet;
    /// indices 31, 28 give 0xFF, and leftover bits are dropped.
    /// </summary>
    internal static byte[] tty(string text, KeyEncoding encoding)
    {
        if (encoding == KeyEncoding.Base64)
        {
            return Convert.FromBase64String(text);
        }

        var bytes = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (var character in text.ToUpperInvariant())
        {
            var value = FileLicenseProvider.KeyAlphabet.IndexOf(character);
            if (value < 0)
            {
                throw new FormatException($"'{character}' is not a key character.");
            }

            buffer = (buffer << 5) | value;
            bits += 5;
            if (bits >= 8)
            {
                bits -= 8;
                bytes.Add((byte)(buffer >> bits));
                buffer &= (1 << bits) - 1;
            }
        }

        return bytes.ToArray();
    }

    /// <summary>
    /// The folder of the type's assembly, or of this program.
    /// </summary>
    internal static string tul(LicenseContext context, Type? type) =>
        Path.GetDirectoryName((type ?? typeof(LicenseStorage)).Assembly.Location)!;

    /// <summary>
    /// The key saved for a type in a licence file beside its assembly.
    /// </summary>
    internal static string? tui(Assembly assembly, Type type)
    {
        // The file is named after the type's full name plus .lic; only its first line is returned,
        // null for an empty file.
        var path = Path.Combine(Path.GetDirectoryName(assembly.Location)!, type.FullName + ".lic");
        return File.Exists(path) ? File.ReadLines(path).FirstOrDefault() : null;
    }

    internal static void tuj(string path) => File.Delete(path);

    internal static void tuk(string caption, string message) => Trace.TraceError("{0}: {1}", caption, message);
}
