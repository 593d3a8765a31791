using System;
using System.Security.Cryptography;
using System.Text;

internal static class TripleDesCipher
{
    private static Func<byte[]>? keyGetter;
    private static Func<byte[]>? ivGetter;

    internal static void SetKey(byte[] key)
    {
        keyGetter = () => key;
    }

    internal static void SetIv(byte[] iv)
    {
        ivGetter = () => iv;
    }

    /// <summary>
    /// TripleDES needs a 16- or 24-byte key and an 8-byte IV. With default padding, a 5-byte input
    /// becomes one 8-byte block, which is 12 Base64 characters.
    /// </summary>
    internal static string Encrypt(string text)
    {
        EnsureInitialized();
        using var tripleDes = TripleDES.Create();
        using var transform = tripleDes.CreateEncryptor(keyGetter!(), ivGetter!());
        var bytes = Encoding.UTF8.GetBytes(text);
        var encrypted = transform.TransformFinalBlock(bytes, 0, bytes.Length);
        return Convert.ToBase64String(encrypted);
    }

    /// <summary>
    /// Expects Base64 ciphertext from Encrypt using the same key and IV.
    /// </summary>
    internal static string Decrypt(string text)
    {
        EnsureInitialized();
        using var tripleDes = TripleDES.Create();
        using var transform = tripleDes.CreateDecryptor(keyGetter!(), ivGetter!());
        var bytes = Convert.FromBase64String(text);
        var decrypted = transform.TransformFinalBlock(bytes, 0, bytes.Length);
        return Encoding.UTF8.GetString(decrypted);
    }

    private static void EnsureInitialized()
    {
        if (keyGetter == null || ivGetter == null)
            throw new InvalidOperationException("Encryption key and IV have not been set.");
    }
}
