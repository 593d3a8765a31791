/*
 * Represents a Windows account as a user source. It is keyed by its SID string and holds the
 * account name and an optional callback that resolves a display name from the SID. Instances come
 * from the constructor or from a WindowsIdentity via the factory, which rejects null and anonymous
 * identities. Fetching details runs the callback under a timeout. If the callback fails, the
 * method still returns details with the account name and a null display name.
 */
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Principal;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Windows;

namespace Oblatix.ManicTime.Server.Users;

[SupportedOSPlatform("windows")]
public class WindowsUser : IUserSource
{
    /// <summary>
    /// This function is based on security identifier (<see cref="SecurityIdentifier"/>)
    /// and returns a display name of found windows account.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<string>> _getDisplayNameBySidAsync;

    public string UserType => "Windows";

    /// <summary>
    /// Windows' security identifier (<see cref="SecurityIdentifier.ToString"/>).
    /// It can contain more sub-authorities when joining domains, 
    /// so we use string rather than something constructed from <see cref="SecurityIdentifier"/>.
    /// </summary>
    public string UserKey { get; }

    public string Username { get; }

    public WindowsUser(
        string securityId,
        string username,
        Func<string, CancellationToken, Task<string>> getDisplayNameBySidAsync = default)
    {
        UserKey = securityId;
        Username = username;
        _getDisplayNameBySidAsync = getDisplayNameBySidAsync;
    }

    public static WindowsUser Create(WindowsIdentity windowsIdentity, Func<string, CancellationToken, Task<string>> getDisplayNameBySidAsync = default)
    {
        if (windowsIdentity is null)
        {
            throw new ArgumentNullException(nameof(windowsIdentity));
        }

        if (windowsIdentity.User is null)
        {
            throw new ArgumentException("Cannot create anonymous windows user.", nameof(windowsIdentity));
        }

        return new WindowsUser(windowsIdentity.User.ToString(), windowsIdentity.Name, getDisplayNameBySidAsync);
    }

    public async Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        string displayName = null;

        if (_getDisplayNameBySidAsync is not null)
        {
            // When the caller's token can never be canceled, a standalone source is enough.
            // Otherwise, linking lets either caller cancellation or the timeout stop the lookup.
            using var timeoutCts = cancellationToken.CanBeCanceled ?
                CancellationTokenSource.CreateLinkedTokenSource(cancellationToken) :
                new CancellationTokenSource();
            // For example, with a 5 second timeout the lookup's token is canceled after 5 seconds
            // even if the caller never cancels.
            timeoutCts.CancelAfter(timeout);

            try
            {
                // Cancellation, whether from the timeout or the caller, is swallowed rather than
                // rethrown. Other errors are logged, and in both cases displayName stays null.
                displayName = await _getDisplayNameBySidAsync(UserKey, timeoutCts.Token);
            }
            catch (OperationCanceledException)
            {
                // Ignore timeout errors.
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
        }

        return new UserDetails(Username, displayName);
    }
}
