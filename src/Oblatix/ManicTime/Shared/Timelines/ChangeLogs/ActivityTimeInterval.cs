namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

public record ActivityTimeInterval(DateTimeOffset StartTime, DateTimeOffset EndTime)
{
    /// <summary>
    /// Null when the end is before the start.
    /// </summary>
    public static ActivityTimeInterval? CreateValidOrNull(DateTimeOffset startTime, DateTimeOffset endTime) =>
        endTime < startTime ? null : new ActivityTimeInterval(startTime, endTime);

    public KeyValuePair<string, object?> CreateFieldValue() => new("timeInterval", this);
}
