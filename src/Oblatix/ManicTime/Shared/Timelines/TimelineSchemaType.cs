namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>
/// Names compare ordinally and case-sensitively.
/// </summary>
public record TimelineSchemaType(string Name);
