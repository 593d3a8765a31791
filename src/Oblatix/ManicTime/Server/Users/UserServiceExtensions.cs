/*
 * Gets the allowed operations for one user by calling the batch operations lookup with a one-item
 * array.
 */
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public static class UserServiceExtensions
{
    public static async Task<IReadOnlySet<ServerUserOperation>> GetAllowedOperationsAsync(this IUserService userService,
        ServerUser user, int currentUserId, CancellationToken cancellationToken = default)
    {
        var operations = await userService.GetUsersOperationsAsync(currentUserId, new[] { user }, cancellationToken).ConfigureAwait(false);
        // Single throws unless the result has exactly one entry.
        return operations.Single().Value;
    }
}
