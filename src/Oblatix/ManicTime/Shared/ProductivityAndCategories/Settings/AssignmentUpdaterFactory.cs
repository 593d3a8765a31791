using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;

/// <summary>
/// Assignments are the "assignments" collection of the document database. In a user context an
/// updater covers only the assignments whose actor is that user; outside one it covers all.
/// </summary>
public class AssignmentUpdaterFactory
{
    internal const string CollectionName = "assignments";

    private readonly DocumentDatabase _database;
    private readonly IUserAccessor _userAccessor;

    public AssignmentUpdaterFactory(DocumentDatabase database, IUserAccessor userAccessor)
    {
        _database = database;
        _userAccessor = userAccessor;
    }

    public async Task<AssignmentUpdater> CreateAsync(CancellationToken cancellationToken)
    {
        var user = _userAccessor.User;
        Func<Assignment, bool> covers = a => user == null || a.Actor.UserId == user.UserId;
        return new(_database, covers, (await _database.GetAllAsync<Assignment>(CollectionName).ConfigureAwait(false)).Where(covers).ToList());
    }
}
