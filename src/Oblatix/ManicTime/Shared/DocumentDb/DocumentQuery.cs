namespace Oblatix.ManicTime.Shared.DocumentDb;

public class DocumentQuery
{
    /// <summary>
    /// One shared instance; the class holds no state.
    /// </summary>
    public static DocumentQuery All { get; } = new();
}
