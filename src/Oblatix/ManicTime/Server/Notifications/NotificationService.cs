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

    public async Task DeleteAllForUser(int userId, CancellationToken cancellationToken)
    {
        var notifications = await _database.GetAllAsync<Notification>(CollectionName).ConfigureAwait(false);
        foreach (var notification in notifications.Where(a => a.UserId == userId))
        {
            await _database.DeleteAsync(CollectionName, notification.Id.ToString()).ConfigureAwait(false);
        }
    }
}
