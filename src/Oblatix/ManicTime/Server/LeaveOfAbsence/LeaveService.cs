using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

/// <summary>
/// Leaves are the "leaves" collection of the document database.
/// </summary>
public class LeaveService
{
    private const string CollectionName = "leaves";

    private readonly DocumentDatabase _database;

    public LeaveService(DocumentDatabase database)
    {
        _database = database;
    }

    public Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken) =>
        _database.DeleteAllAsync<Leave>(CollectionName, a => a.UserId == userId);
}
