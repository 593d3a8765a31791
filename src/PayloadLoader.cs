/// <summary>
/// Holds the payload key material that the start sets.
/// </summary>
internal static class PayloadLoader
{
    private static byte[]? key;
    private static byte[]? iv;

    internal static void SetKey(byte[] value)
    {
        key = value;
    }

    internal static void SetIv(byte[] value)
    {
        iv = value;
    }
}
