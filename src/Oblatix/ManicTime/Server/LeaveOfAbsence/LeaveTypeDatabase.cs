using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

/// <summary>
/// Leave types are the "leaveTypes" collection of the document database. In a user context the
/// tenant's are only that user's; outside one they are all.
/// </summary>
public class LeaveTypeDatabase
{
    private readonly DocumentDatabase _database;
    private readonly IUserAccessor _userAccessor;

    public LeaveTypeDatabase(DocumentDatabase database, IUserAccessor userAccessor)
    {
        _database = database;
        _userAccessor = userAccessor;
    }

    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) =>
        _database.DeleteAllOfUserAsync("leaveTypes", _userAccessor.User?.UserId);
}
