/*
 * Colour and group ids; GroupIds starts as an empty array, not null.
 */
namespace Oblatix.ManicTime.Server.Resources;

public class GroupListResource
{
    public string? Color { get; set; }

    public string[] GroupIds { get; set; } = [];
}
