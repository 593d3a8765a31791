using System;
using System.Linq;

internal static class KeyMaterialLoader
{
    internal static void InitializeKey()
    {
        var keyText = "REPLACE_WITH_24_CHAR_KEY";
        // Each char is cast to a single byte, so the key's byte length equals the string's
        // character count.
        TripleDesCipher.SetKey(keyText.Select(c => (byte)c).ToArray());
        PayloadLoader.SetKey(Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA"));
    }

    internal static void InitializeIv()
    {
        var ivText = "IV_PLACE";
        TripleDesCipher.SetIv(ivText.Select(c => (byte)c).ToArray());
        PayloadLoader.SetIv(Convert.FromBase64String("AAAAAAAAAAA="));
    }
}
