/*
 * Keeps server roles in their document collection, giving the operations granted to a user and
 * removing a user from roles. Both methods load every role and filter in memory.
 */
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.Security.ServerRoles;

/// <summary>
/// Server roles are the "serverRoles" collection of the document database.
/// </summary>
public class ServerRoleDatabase
{
    private const string CollectionName = "serverRoles";

    private readonly DocumentDatabase _database;

    public ServerRoleDatabase(DocumentDatabase database)
    {
        _database = database;
    }

    public async Task<Operation[]> GetOperationsAsync(int userId, CancellationToken cancellationToken)
    {
        var roles = await _database.GetAllAsync<ServerRole>(CollectionName).ConfigureAwait(false);
        // Operations of all roles that list the user, each only once; a user in no role gets an
        // empty array.
        return roles.Where(a => a.UserIds.Contains(userId)).SelectMany(a => a.Operations).Distinct().ToArray();
    }

    public async Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken)
    {
        var roles = await _database.GetAllAsync<ServerRole>(CollectionName).ConfigureAwait(false);
        foreach (var role in roles.Where(a => a.UserIds.Contains(userId)))
        {
            // Saves a copy of the role without the user under the role's Id as document id; roles
            // not listing the user are not written.
            await _database.SaveAsync(CollectionName, role.Id.ToString(), role with { UserIds = role.UserIds.Where(a => a != userId).ToArray() })
                .ConfigureAwait(false);
        }
    }
}
