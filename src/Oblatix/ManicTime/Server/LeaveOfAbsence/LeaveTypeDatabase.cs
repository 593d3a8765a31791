using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

/// <summary>
/// Leave types are the "leaveTypes" collection of the document database.
/// </summary>
public class LeaveTypeDatabase
{
    private readonly DocumentDatabase _database;

    public LeaveTypeDatabase(DocumentDatabase database)
    {
        _database = database;
    }

    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) => _database.DeleteAllAsync("leaveTypes");
}
