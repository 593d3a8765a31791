using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Oblatix.ManicTime.Shared.Logging;

public static class ApplicationLog
{
    /// <summary>
    /// Set by the program at start.
    /// </summary>
    public static ILogger Logger { get; set; } = NullLogger.Instance;

    /// <summary>
    /// The message goes in as an argument, so braces in it are not read as template holes.
    /// </summary>
    public static void WriteError(Exception exception) => Logger.LogError(exception, "{Message}", exception.Message);

    public static void WriteInfo(string message) => Logger.LogInformation("{Message}", message);
}
