using System.Text.Json;
using System.Text.Json.Nodes;

namespace Oblatix.ManicTime.Shared;

/// <summary>
/// A JSON object kept as text, changed one root key at a time.
/// </summary>
public class DynamicSettings
{
    private readonly JsonObject _values;

    public DynamicSettings(string? json)
    {
        _values = string.IsNullOrEmpty(json) ? new JsonObject() : JsonNode.Parse(json)!.AsObject();
    }

    public DynamicSettings Update(string key, object value)
    {
        _values[key] = JsonSerializer.SerializeToNode(value, JsonSerializerOptions.Web);
        return this;
    }

    public string Serialize() => _values.ToJsonString();
}
