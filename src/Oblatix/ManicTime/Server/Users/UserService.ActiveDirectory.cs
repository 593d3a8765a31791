/*
 * Refreshes user names from Active Directory on Windows. Each given user is updated in turn
 * through the per-user update, or every Windows-type user from the database is updated when the
 * input is empty. All of this runs inside one profiling scope.
 */
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

using System.Runtime.Versioning;
using Oblatix.ManicTime.Shared.Profiling;

public partial class UserService : IUserService
{
    /// <inheritdoc cref="IUserService.UpdateNamesFromActiveDirectoryAsync"/>
    [SupportedOSPlatform("windows")]
    public async Task UpdateNamesFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken = default)
    {
        using var task = Profiler.Task("UserService.UpdateNamesFromActiveDirectory");

        // Materializing once means the caller's sequence is enumerated only a single time.
        var list = users.ToArray();
        if (list.Length == 0)
        {
            // An empty list means every Windows user.
            list = await _userDatabase.GetAsync(UserDatabaseQuery.All with { UserType = "Windows" }, cancellationToken).ConfigureAwait(false);
        }

        foreach (var user in list)
        {
            // Each update is awaited before the next starts, so one slow lookup delays all later
            // users.
            await UpdateNameFromActiveDirectoryAsync(user, cancellationToken).ConfigureAwait(false);
        }
    }
}
