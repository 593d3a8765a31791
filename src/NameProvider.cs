/// <summary>
/// Returns a fixed name string from GetName, with no inputs or state.
/// </summary>
internal class NameProvider
{
    public string GetName()
    {
        return "<unreadable>";
    }
}
