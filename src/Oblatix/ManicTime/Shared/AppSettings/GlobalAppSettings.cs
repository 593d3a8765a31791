using System.Reactive.Subjects;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Each settings scope is a JSON object in the "settings" collection of the document database,
/// layered over the program's configuration.
/// </summary>
public class GlobalAppSettings
{
    private const string CollectionName = "settings";

    private readonly DocumentDatabase _database;
    private readonly IConfiguration _configuration;
    private readonly SemaphoreSlim _updateLock = new(1, 1);
    private readonly Subject<IGlobalAppSettingsSnapshot> _changes = new();

    public GlobalAppSettings(DocumentDatabase database, IConfiguration configuration)
    {
        _database = database;
        _configuration = configuration;
    }

    public IGlobalAppSettingsSnapshot GetSnapshot() => new GlobalAppSettingsSnapshot([Load(SettingsScope.Global)], _configuration);

    /// <summary>
    /// This server has a single tenant and reads the stored scope each time, so neither argument
    /// changes the result.
    /// </summary>
    public IGlobalAppSettingsSnapshot GetSnapshotForGlobalScope(string? tenantId, bool cached) => GetSnapshot();

    public Task<AppSettingsUpdater> GetUpdaterAsync(CancellationToken cancellationToken) => GetUpdaterForGlobalScopeAsync(cancellationToken);

    public Task<AppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken) =>
        GetUpdaterAsync([SettingsScope.Global], cancellationToken);

    /// <summary>
    /// The updater edits the last, most specific, of the scopes.
    /// </summary>
    public async Task<AppSettingsUpdater> GetUpdaterAsync(SettingsScope[] scopes, CancellationToken cancellationToken = default)
    {
        await _updateLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new AppSettingsUpdater(this, scopes[^1], Load(scopes[^1]), () => _updateLock.Release());
    }

    public IDisposable Subscribe(Action<IGlobalAppSettingsSnapshot> onChanged) => _changes.Subscribe(onChanged);

    internal async Task CommitAsync(SettingsScope scope, JsonObject values)
    {
        await _database.SaveAsync(CollectionName, GetId(scope), values).ConfigureAwait(false);
        _changes.OnNext(GetSnapshot());
    }

    private JsonObject Load(SettingsScope scope) =>
        _database.GetAsync<JsonObject>(CollectionName, GetId(scope)).GetAwaiter().GetResult() ?? new JsonObject();

    private static string GetId(SettingsScope scope) => scope.ScopeValue == "" ? scope.ScopeName : scope.ScopeName + "-" + scope.ScopeValue;
}
