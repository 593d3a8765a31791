using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;

/// <summary>
/// Assignments are the "assignments" collection of the document database.
/// </summary>
public class AssignmentUpdaterFactory
{
    internal const string CollectionName = "assignments";

    private readonly DocumentDatabase _database;

    public AssignmentUpdaterFactory(DocumentDatabase database)
    {
        _database = database;
    }

    public async Task<AssignmentUpdater> CreateAsync(CancellationToken cancellationToken) =>
        new(_database, (await _database.GetAllAsync<Assignment>(CollectionName).ConfigureAwait(false)).ToList());
}
