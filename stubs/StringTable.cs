/// <summary>
/// Stand-in for the program's hidden string table: it decodes nothing, and every id gives an
/// empty string.
/// </summary>
internal static class StringTable
{
    internal static string vuj(int id) => string.Empty;

    internal static string Get(int id) => string.Empty;
}
