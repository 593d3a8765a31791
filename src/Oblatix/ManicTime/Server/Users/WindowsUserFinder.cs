using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Principal;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Windows;

namespace Oblatix.ManicTime.Server.Users;

public class WindowsUserFinder : IWindowsUserFinder
{
    /// <summary>
    /// Translates the given account <paramref name="username"/> to <see cref="WindowsUser"/>.
    /// If a NetBIOS domain name is missing in <paramref name="username"/>, the machine's NetBIOS domain name is used.
    /// If the user does not exist, returns null.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public WindowsUser Find(string username)
    {
        var usernameWithDomain = username.Contains('\\') || username.Contains('@') ?
            username :
            $"{SharedWindowsHelper.GetMachineNetBiosDomain()}\\{username}";
        var account = new NTAccount(usernameWithDomain);

        // SystemException covers IdentityNotMappedException for unknown names and other
        // translation errors. All of them return null.
        try
        {
            // The name goes to a SID and back, so the returned Username is the account name the
            // system reports, not the caller's spelling.
            return FindByIdentityReference(account.Translate(typeof(SecurityIdentifier)));
        }
        catch (SystemException)
        {
            // Do no throw when user does not exist.
            return null;
        }
    }

    [SupportedOSPlatform("windows")]
    public WindowsUser FindBySecurityId(string securityIdentifier)
    {
        // The SecurityIdentifier constructor throws on a malformed string, and that exception is
        // not caught here.
        return FindByIdentityReference(new SecurityIdentifier(securityIdentifier));
    }

    [SupportedOSPlatform("windows")]
    public Task<string> GetDisplayNameAsync(string securityIdentifier, CancellationToken cancellationToken)
    {
        // Principal lookups block, so they run on the thread pool. The token is only checked
        // between lookups, so a lookup already running is not interrupted.
        return Task.Run(() =>
        {
            try
            {
                // Try machine first, then domain.
                foreach (var context in new[] { ContextType.Machine, ContextType.Domain })
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var displayName = GetDisplayName(securityIdentifier, context);

                    cancellationToken.ThrowIfCancellationRequested();

                    if (displayName is not null)
                    {
                        return displayName;
                    }
                }
            }
            catch (Exception e)
            {
                // OperationCanceledException from the checks above is caught here too. It is
                // logged and the result is null, not a canceled task.
                ApplicationLog.WriteError(e);
            }

            return null;
        }, cancellationToken);
    }

    /// <summary>
    /// Tries to look for user for a given context (eg. ActiveDirectory, Machine).
    /// If the user is found, the display name is returned.
    /// If the user is not found, null is returned.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private string GetDisplayName(string securityIdentifier, ContextType context)
    {
        try
        {
            // A new context is opened and disposed for each lookup.
            using var principalContext = new PrincipalContext(context);
            // FindByIdentity returns null when no principal matches, and then the next context is
            // tried.
            var user = UserPrincipal.FindByIdentity(principalContext, securityIdentifier);

            return user?.DisplayName;
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
        }

        return null;
    }

    [SupportedOSPlatform("windows")]
    private WindowsUser FindByIdentityReference(IdentityReference identityReference)
    {
        try
        {
            var ntAccount = identityReference.Translate(typeof(NTAccount));

            // SID can be converted to NT account, which means that the SID points to a valid windows account,
            // so return the WindowsUser using the given SID and converted NT account
            return new WindowsUser(identityReference.ToString(), ntAccount.Value, GetDisplayNameAsync);
        }
        // We get IdentityNotMappedException when user exists but the SID doesn't point to that user.
        // This can happen when the user was removed and the new one was created with the same name.
        catch (IdentityNotMappedException)
        {
            return null;
        }
    }
}
