using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// The stored scopes, most specific first, layered over the program's configuration.
/// </summary>
internal class GlobalAppSettingsSnapshot : IGlobalAppSettingsSnapshot
{
    private readonly JsonObject[] _scopes;
    private readonly IConfiguration _configuration;

    public GlobalAppSettingsSnapshot(JsonObject[] scopes, IConfiguration configuration)
    {
        _scopes = scopes;
        _configuration = configuration;
    }

    public T Get<T>(string key)
    {
        // The first scope that holds the key wins, even when its value deserializes to default. A
        // stored JSON null counts as absent and falls through.
        foreach (var scope in _scopes)
        {
            var node = Find(scope, key);
            if (node != null)
            {
                return node.Deserialize<T>(JsonSerializerOptions.Web)!;
            }
        }

        // Configuration uses ':' as its separator, so "workTime.customWorkTime" is read as the
        // section "workTime:customWorkTime".
        var section = _configuration.GetSection(key.Replace('.', ':'));
        return section.Exists() ? section.Get<T>()! : default!;
    }

    internal static JsonNode? Find(JsonObject values, string key)
    {
        JsonNode? node = values;
        foreach (var name in key.Split('.'))
        {
            // A missing name or a non-object node on the path yields null for the whole key.
            node = (node as JsonObject)?[name];
        }

        return node;
    }
}
