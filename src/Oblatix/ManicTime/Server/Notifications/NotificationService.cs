/*
 * Deletes a user's notifications by handing the document database a filter that matches each
 * notification's UserId, so this service holds no state of its own beyond the database.
 */
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.Notifications;

/// <summary>
/// Notifications are the "notifications" collection of the document database.
/// </summary>
public class NotificationService
{
    private const string CollectionName = "notifications";

    private readonly DocumentDatabase _database;

    public NotificationService(DocumentDatabase database)
    {
        _database = database;
    }

    public Task DeleteAllForUser(int userId, CancellationToken cancellationToken) =>
        _database.DeleteAllAsync<Notification>(CollectionName, a => a.UserId == userId);
}
