namespace Oblatix.ManicTime.Shared.Timelines;

public record Timeline(string TimelineKey, int OwnerId, string? DeviceName, TimelineSchema Schema)
{
    /// <summary>
    /// Never null: a missing device name gives an empty string.
    /// </summary>
    public string GetDeviceDisplayName() => DeviceName ?? "";
}
