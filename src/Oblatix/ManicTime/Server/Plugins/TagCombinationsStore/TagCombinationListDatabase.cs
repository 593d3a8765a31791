using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;

/// <summary>
/// Tag combination lists are the "tagCombinationLists" collection of the document database. In a
/// user context the tenant's are only that user's; outside one they are all.
/// </summary>
public class TagCombinationListDatabase
{
    private readonly DocumentDatabase _database;
    private readonly IUserAccessor _userAccessor;

    public TagCombinationListDatabase(DocumentDatabase database, IUserAccessor userAccessor)
    {
        _database = database;
        _userAccessor = userAccessor;
    }

    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) =>
        _database.DeleteAllOfUserAsync("tagCombinationLists", _userAccessor.User?.UserId);
}
