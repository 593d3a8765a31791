/*
 * Builds the settings scopes for a user: the global scope, then a "User" scope keyed by the user's
 * id.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.AppSettings;

public static class SettingsScopesFactory
{
    public static SettingsScope[] Create(int userId)
    {
        return
        [
            SettingsScope.Global,
            new SettingsScope(ScopeName: "User", ScopeValue: userId.ToString())
        ];
    }
}
