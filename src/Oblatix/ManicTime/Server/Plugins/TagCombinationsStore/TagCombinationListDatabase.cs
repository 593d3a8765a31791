using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;

/// <summary>
/// Tag combination lists are the "tagCombinationLists" collection of the document database.
/// </summary>
public class TagCombinationListDatabase
{
    private readonly DocumentDatabase _database;

    public TagCombinationListDatabase(DocumentDatabase database)
    {
        _database = database;
    }

    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) => _database.DeleteAllAsync("tagCombinationLists");
}
