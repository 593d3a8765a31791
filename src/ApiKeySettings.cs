/// <summary>
/// No number of users means the default of one.
/// </summary>
internal record ApiKeySettings(LicensePlan Plan, string LicenseKey, int? NumberOfUsers);
