namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>
/// UpdatedUtcTime is meant as UTC, but the type does not check its Kind.
/// </summary>
public record DocumentMetadata(string Id, DateTime UpdatedUtcTime);
