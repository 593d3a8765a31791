namespace Oblatix.ManicTime.Shared.Teams;

/// <summary>
/// Carries the team as it was saved.
/// </summary>
public record TeamSaved(Team Team);
