/// <summary>
/// Plan of ApiKeySettings: Free for the built-in free licence, Fixed otherwise.
/// </summary>
internal enum LicensePlan
{
    Free,
    Fixed,
}
