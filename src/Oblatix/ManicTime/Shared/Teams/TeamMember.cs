namespace Oblatix.ManicTime.Shared.Teams;

/// <summary>
/// A membership through an environment has its EnvironmentId; a direct one has none.
/// </summary>
public record TeamMember(int UserId, string? EnvironmentId);
