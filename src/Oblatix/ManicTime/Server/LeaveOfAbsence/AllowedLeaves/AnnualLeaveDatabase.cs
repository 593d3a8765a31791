/*
 * Reads and deletes annual leaves in their document collection, where a leave's document id is its
 * Id as text.
 */
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

/// <summary>
/// Annual leaves are the "annualLeaves" collection of the document database.
/// </summary>
public class AnnualLeaveDatabase
{
    private const string CollectionName = "annualLeaves";

    private readonly DocumentDatabase _database;

    public AnnualLeaveDatabase(DocumentDatabase database)
    {
        _database = database;
    }

    public async Task<IEnumerable<AnnualLeave>> GetAllAsync(CancellationToken cancellationToken) =>
        await _database.GetAllAsync<AnnualLeave>(CollectionName).ConfigureAwait(false);

    /// <summary>
    /// Id 42 deletes the document "42"; deleting reaches the database directly, with no user
    /// filter.
    /// </summary>
    public Task DeleteAsync(int id) => _database.DeleteAsync(CollectionName, id.ToString());
}
