namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

public static class ChangeLogSchemas
{
    /// <summary>
    /// Nested records compare by value, so any schema named "Applications" equals this one.
    /// </summary>
    public static TimelineSchema Application { get; } = new(new("Applications"));

    public static TimelineSchema Document { get; } = new(new("Documents"));

    public static TimelineSchema ComputerUsage { get; } = new(new("ComputerUsage"));

    public static TimelineSchema Tag { get; } = new(new("Tags"));
}
