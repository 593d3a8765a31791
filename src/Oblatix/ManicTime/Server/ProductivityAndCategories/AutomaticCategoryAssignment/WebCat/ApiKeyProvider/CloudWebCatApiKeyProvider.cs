/*
 * Supplies the WebCat API key from the global app setting automaticCategoryAssignment.apiKey,
 * reading it lazily and caching it. A settings change only marks the cache stale. The next
 * GetApiKeyAsync rereads the snapshot, logs if the value differs, and clears the flag. Both paths
 * lock _syncRoot, so a change that arrives during a read sets the flag afterwards and forces
 * another reread.
 */
#nullable enable

using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;

public class CloudWebCatApiKeyProvider : IWebCatApiKeyProvider, IDisposable
{
    private readonly GlobalAppSettings _appSettings;
    private readonly ILogger<CloudWebCatApiKeyProvider> _logger;
    private readonly IDisposable _appSettingsSubscription;
    private readonly object _syncRoot = new object();
    private string? _apiKey;
    /// <summary>
    /// Starts true so that the first call loads the key.
    /// </summary>
    private bool _refreshApiKey = true;

    public CloudWebCatApiKeyProvider(GlobalAppSettings appSettings, ILogger<CloudWebCatApiKeyProvider> logger)
    {
        _appSettings = appSettings;
        _logger = logger;

        _appSettingsSubscription = appSettings.Subscribe(OnAppSettingsChanged);
    }

    public Task<string?> GetApiKeyAsync()
    {
        lock (_syncRoot)
        {
            if (_refreshApiKey)
            {
                var previousKey = _apiKey;
                _apiKey = _appSettings.GetSnapshot().Get<string>("automaticCategoryAssignment.apiKey");

                if (_apiKey != previousKey)
                {
                    // Logs only when the value changes, for example from null to a key it logs
                    // that the key has been set. The key itself is never logged.
                    _logger.LogInformation(!string.IsNullOrEmpty(_apiKey) ? "WebCat API key has been set" : "WebCat API key is not set");
                }

                _refreshApiKey = false;
            }

            return Task.FromResult(_apiKey);
        }
    }

    public void Dispose()
    {
        _appSettingsSubscription.Dispose();
    }

    private void OnAppSettingsChanged(IGlobalAppSettingsSnapshot a)
    {
        lock (_syncRoot)
        {
            _refreshApiKey = true;
        }
    }
}
