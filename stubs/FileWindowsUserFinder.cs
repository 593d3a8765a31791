using System.Text.Json;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Windows;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// Stand-in for Windows' account directory on a machine that isn't Windows: accounts are looked up
/// in WindowsAccounts.json in the data folder, a list of { "securityId", "accountName" (DOMAIN\name),
/// "displayName" }.
/// </summary>
public class FileWindowsUserFinder : IWindowsUserFinder
{
    private readonly GlobalAppSettings _globalAppSettings;

    public FileWindowsUserFinder(GlobalAppSettings globalAppSettings)
    {
        _globalAppSettings = globalAppSettings;
    }

    public WindowsUser Find(string username)
    {
        var accountName = username.Contains('\\') || username.Contains('@') ? username : $"{SharedWindowsHelper.GetMachineNetBiosDomain()}\\{username}";
        return Create(ReadAccounts().FirstOrDefault(a => string.Equals(a.AccountName, accountName, StringComparison.OrdinalIgnoreCase)));
    }

    public WindowsUser FindBySecurityId(string securityIdentifier) =>
        Create(ReadAccounts().FirstOrDefault(a => a.SecurityId == securityIdentifier));

    private static WindowsUser Create(WindowsAccount? account) =>
        account == null ? null : new WindowsUser(account.SecurityId, account.AccountName, (_, _) => Task.FromResult(account.DisplayName));

    private WindowsAccount[] ReadAccounts()
    {
        var path = Path.Combine(_globalAppSettings.GetSnapshot().DataDir(), "WindowsAccounts.json");
        return File.Exists(path) ? JsonSerializer.Deserialize<WindowsAccount[]>(File.ReadAllText(path), JsonSerializerOptions.Web)! : [];
    }

    private record WindowsAccount(string SecurityId, string AccountName, string DisplayName);
}
