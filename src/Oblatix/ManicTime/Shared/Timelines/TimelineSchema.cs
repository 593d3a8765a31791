namespace Oblatix.ManicTime.Shared.Timelines;

public record TimelineSchema(TimelineSchemaType Type);
