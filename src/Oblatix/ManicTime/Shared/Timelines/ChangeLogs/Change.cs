namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>
/// A change to an entity of a change log.
/// </summary>
public record Change(long EntityId);
