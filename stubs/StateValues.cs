/// <summary>
/// Stand-in for the program's hidden value table: it decodes nothing, and every id gives 0.
/// </summary>
internal static class StateValues
{
    internal static int vup(int id) => 0;
}
