/*
 * User, token and settings scopes that a request runs under.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

public record UserContext(ServerUser User, AuthorizationToken Token, SettingsScope[] SettingsScopes);
