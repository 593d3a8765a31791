namespace Oblatix.ManicTime.Shared.AppSettings;

public interface IGlobalAppSettingsSnapshot
{
    /// <summary>
    /// Reads a dotted path such as "automaticCategoryAssignment.apiKey"; gives the default when it
    /// is absent.
    /// </summary>
    T Get<T>(string key);
}
