using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>
/// Screenshots are files in a folder per user under Screenshots in the data folder.
/// </summary>
public class ScreenshotsDiagnosticsService
{
    private readonly GlobalAppSettings _globalAppSettings;

    public ScreenshotsDiagnosticsService(GlobalAppSettings globalAppSettings)
    {
        _globalAppSettings = globalAppSettings;
    }

    public Task DeleteScreenshotsForUserAsync(string userId, CancellationToken cancellationToken)
    {
        var directory = Path.Combine(_globalAppSettings.GetSnapshot().DataDir(), "Screenshots", userId);
        if (Directory.Exists(directory))
        {
            Directory.Delete(directory, true);
        }

        return Task.CompletedTask;
    }
}
