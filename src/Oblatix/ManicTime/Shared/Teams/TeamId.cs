namespace Oblatix.ManicTime.Shared.Teams;

public readonly record struct TeamId(int Value)
{
    /// <summary>
    /// Explicit, so a plain int never becomes a TeamId by accident.
    /// </summary>
    public static explicit operator TeamId(int value) => new(value);
}
