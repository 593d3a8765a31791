namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

public class EntityValues
{
    private EntityValues(KeyValuePair<string, object?>[] values)
    {
        Values = values;
    }

    public IReadOnlyList<KeyValuePair<string, object?>> Values { get; }

    /// <summary>
    /// Values that are null are left out; the others keep their order.
    /// </summary>
    public static EntityValues CreateNonNullValues(KeyValuePair<string, object?>[] values) =>
        new(values.Where(a => a.Value != null).ToArray());
}
