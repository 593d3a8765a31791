/*
 * Edits one settings scope's JSON object in memory through dotted keys, then hands it to
 * GlobalAppSettings to store; disposing runs the release action given at creation.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Works on a copy of one scope; nothing is stored until CommitAsync. It holds the settings' update
/// lock until it is disposed.
/// </summary>
public sealed class AppSettingsUpdater : IGlobalAppSettingsSnapshot, IDisposable
{
    private readonly GlobalAppSettings _settings;
    private readonly SettingsScope _scope;
    private readonly JsonObject _values;
    private readonly Action _release;

    internal AppSettingsUpdater(GlobalAppSettings settings, SettingsScope scope, JsonObject values, Action release)
    {
        _settings = settings;
        _scope = scope;
        _values = values;
        _release = release;
    }

    public T Get<T>(string key)
    {
        var node = GlobalAppSettingsSnapshot.Find(_values, key);
        // A missing key yields the type's default: null, zero or false.
        return node == null ? default! : node.Deserialize<T>(JsonSerializerOptions.Web)!;
    }

    public void Set(string key, object? value)
    {
        // Dotted keys walk nested objects, replacing any missing or non-object level: Set("a.b",
        // 1) on {} gives {"a":{"b":1}}.
        var names = key.Split('.');
        var parent = _values;
        foreach (var name in names[..^1])
        {
            parent = parent[name] as JsonObject ?? (JsonObject)(parent[name] = new JsonObject());
        }

        parent[names[^1]] = JsonSerializer.SerializeToNode(value, JsonSerializerOptions.Web);
    }

    public IEnumerable<string> GetAllRootKeys() => _values.Select(a => a.Key).ToArray();

    /// <summary>
    /// Removes only a root key; a key that is absent is ignored.
    /// </summary>
    public void Delete(string rootKey) => _values.Remove(rootKey);

    /// <summary>
    /// Committing keeps the lock; only Dispose releases it, so hold the updater in a using.
    /// </summary>
    public Task CommitAsync(CancellationToken cancellationToken) => _settings.CommitAsync(_scope, _values);

    public void Dispose() => _release();
}
