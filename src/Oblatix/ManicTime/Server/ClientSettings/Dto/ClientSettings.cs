using System.Text.Json;

namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>
/// Global holds the client settings as JSON text.
/// </summary>
public record ClientSettings
{
    public string? Global { get; init; }

    public ClientSettingsDto? DeserializeGlobal() =>
        string.IsNullOrEmpty(Global) ? null : JsonSerializer.Deserialize<ClientSettingsDto>(Global, JsonSerializerOptions.Web);
}
