/*
 * Response body carrying only the location string of a screenshot.
 */
namespace Oblatix.ManicTime.Server.UserDataMoving.Target;

public class ScreenshotLocationResponse
{
    public string Location { get; set; }
}
