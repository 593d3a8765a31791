namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Record equality: scopes with the same name and value are equal.
/// </summary>
public record SettingsScope(string ScopeName, string ScopeValue)
{
    public static SettingsScope Global { get; } = new("Global", "");
}
