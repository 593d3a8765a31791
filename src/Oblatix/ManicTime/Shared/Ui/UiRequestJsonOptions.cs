using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Oblatix.ManicTime.Shared.Ui;

public static class UiRequestJsonOptions
{
    /// <summary>
    /// Web defaults: camel-case names and case-insensitive reading.
    /// </summary>
    public static JsonSerializerOptions Default { get; } = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
    };

    /// <summary>
    /// Copies every setting of Default, including the resolver, and only turns indentation off.
    /// </summary>
    public static JsonSerializerOptions DefaultNotIndented { get; } = new(Default) { WriteIndented = false };
}
