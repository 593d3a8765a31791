/*
 * A custom work time applying to the listed user ids.
 */
namespace Oblatix.ManicTime.Shared.AppSettings;

public record CustomWorkTime(int[] ApplicableUserIds);
