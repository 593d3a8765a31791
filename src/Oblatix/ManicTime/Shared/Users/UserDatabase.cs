/*
 * Stores users as documents in one collection, keyed by user id. Reads load the whole collection,
 * filter it in memory through a UserDatabaseQuery and order by id. Saves on this instance are
 * serialized by one semaphore, so the duplicate check and the next-id choice for a new user cannot
 * interleave with another save. Deletion removes a document by id without taking the lock.
 */
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Users are the "users" collection of the document database.
/// </summary>
public class UserDatabase : IUserDatabase
{
    private const string CollectionName = "users";

    private readonly DocumentDatabase _database;
    private readonly SemaphoreSlim _saveLock = new(1, 1);

    public UserDatabase(DocumentDatabase database)
    {
        _database = database;
    }

    public async Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken)
    {
        var users = await _database.GetAllAsync<ServerUser>(CollectionName).ConfigureAwait(false);
        return users.Where(query.Matches).OrderBy(a => a.UserId).ToArray();
    }

    public Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken) => GetAsync(UserDatabaseQuery.All, cancellationToken);

    public Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds) =>
        GetAsync(UserDatabaseQuery.All.WithUserIds(userIds), cancellationToken);

    public async Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken)
    {
        await _saveLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Id 0 marks a user not yet stored. The duplicate check uses UserDatabaseQuery.All,
            // which skips users marked as deleted, so a deleted user's type and key can be taken
            // again.
            if (user.UserId == 0)
            {
                var users = await _database.GetAllAsync<ServerUser>(CollectionName).ConfigureAwait(false);
                if (users.Any(UserDatabaseQuery.All.WithUserTypeAndKey(user.UserType, user.UserKey).Matches))
                {
                    throw new InvalidOperationException($"A {user.UserType} user with key {user.UserKey} already exists.");
                }

                // The id is taken over every stored document, including those marked as deleted.
                // DefaultIfEmpty gives 0 for an empty collection, so the first user gets id 1;
                // with ids 1, 2 and 5 stored, the new user gets 6.
                user = user with { UserId = users.Select(a => a.UserId).DefaultIfEmpty().Max() + 1 };
            }

            await _database.SaveAsync(CollectionName, user.UserId.ToString(), user).ConfigureAwait(false);
            return user;
        }
        finally
        {
            // The lock is released in finally, so a duplicate error or a failed write still lets
            // later saves proceed.
            _saveLock.Release();
        }
    }

    public Task DeleteAsync(int userId, CancellationToken cancellationToken) => _database.DeleteAsync(CollectionName, userId.ToString());
}
