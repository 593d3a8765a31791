/// <summary>
/// How key bytes are written as text: Base32 with the key alphabet, or Base64.
/// </summary>
internal enum KeyEncoding
{
    Base32,
    Base64,
}
