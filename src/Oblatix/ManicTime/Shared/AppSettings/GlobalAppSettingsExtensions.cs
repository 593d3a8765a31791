namespace Oblatix.ManicTime.Shared.AppSettings;

public static class GlobalAppSettingsExtensions
{
    /// <summary>
    /// Null when no scope and no configuration section holds the key.
    /// </summary>
    public static string DataDir(this IGlobalAppSettingsSnapshot settings) => settings.Get<string>("dataDir");

    /// <summary>
    /// False when the setting is absent everywhere.
    /// </summary>
    public static bool MultitenancyEnabled(this IGlobalAppSettingsSnapshot settings) => settings.Get<bool>("multitenancy.enabled");

    /// <summary>
    /// Never null: an absent or null setting gives an empty list.
    /// </summary>
    public static CustomWorkTimeList GetWorkTimeCustomWorkTime(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<CustomWorkTimeList>("workTime.customWorkTime") ?? new CustomWorkTimeList();

    public static void SetWorkTimeCustomWorkTime(this AppSettingsUpdater updater, CustomWorkTimeList value) =>
        updater.Set("workTime.customWorkTime", value);
}
