/*
 * Plain data carrier that identifies a screenshot's documents by user, environment, screenshot
 * time and sequence number. The static factory only fills the four settable properties.
 */
using Oblatix.ManicTime.Server.Screenshots;

namespace Oblatix.ManicTime.Server.UserDataMoving.Target;

public class ScreenshotDocumentsResource
{
    public string OpenIdConnectUserId { get; set; }

    public string EnvironmentId { get; set; }

    public DateTimeOffset ScreenshotTime { get; set; }

    public long Sequence { get; set; }

    /// <summary>
    /// Arguments map one to one onto the properties with no validation, so null ids pass through
    /// unchanged.
    /// </summary>
    public static ScreenshotDocumentsResource Create(string openIdConnectUserId, string environmentId, DateTimeOffset screenshotTime, long sequence)
    {
        return new()
        {
            OpenIdConnectUserId = openIdConnectUserId,
            EnvironmentId = environmentId,
            ScreenshotTime = screenshotTime,
            Sequence = sequence,
        };
    }
}
