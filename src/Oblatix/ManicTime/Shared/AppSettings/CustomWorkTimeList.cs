/*
 * List of custom work times whose RemoveRange drops the first equal entry of each given item.
 */
namespace Oblatix.ManicTime.Shared.AppSettings;

public class CustomWorkTimeList : List<CustomWorkTime>
{
    public void RemoveRange(IEnumerable<CustomWorkTime> items)
    {
        foreach (var item in items)
        {
            Remove(item);
        }
    }
}
