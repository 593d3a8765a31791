using System.Diagnostics.CodeAnalysis;

namespace Oblatix.ManicTime.Shared.Helpers;

public static class StringExtensions
{
    /// <summary>
    /// Changes only the first character: "UserId" gives "userId". An empty string is returned as
    /// is.
    /// </summary>
    public static string ToCamelCase(this string value) =>
        value.Length == 0 ? value : char.ToLowerInvariant(value[0]) + value[1..];

    public static string ToPascalCase(this string value) =>
        value.Length == 0 ? value : char.ToUpperInvariant(value[0]) + value[1..];

    public static bool IsNotNullOrWhiteSpace([NotNullWhen(true)] this string? value) => !string.IsNullOrWhiteSpace(value);

    /// <summary>
    /// Ordinal comparison, so no culture rules apply.
    /// </summary>
    public static bool EqualsIgnoringCase(this string value, string other) =>
        string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
}
