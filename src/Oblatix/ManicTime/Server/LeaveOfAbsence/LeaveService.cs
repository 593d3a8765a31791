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

    public async Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken)
    {
        var leaves = await _database.GetAllAsync<Leave>(CollectionName).ConfigureAwait(false);
        foreach (var leave in leaves.Where(a => a.UserId == userId))
        {
            await _database.DeleteAsync(CollectionName, leave.Id.ToString()).ConfigureAwait(false);
        }
    }
}
