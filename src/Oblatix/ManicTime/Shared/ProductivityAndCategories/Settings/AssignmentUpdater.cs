using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;

/// <summary>
/// Works on a copy of the assignments; CommitAsync stores what is left.
/// </summary>
public sealed class AssignmentUpdater : IDisposable
{
    private readonly DocumentDatabase _database;
    private readonly List<Assignment> _assignments;

    internal AssignmentUpdater(DocumentDatabase database, List<Assignment> assignments)
    {
        _database = database;
        _assignments = assignments;
    }

    public void DeleteAll() => _assignments.Clear();

    public void DeleteRange(Func<Assignment, bool> predicate) => _assignments.RemoveAll(a => predicate(a));

    public async Task CommitAsync(CancellationToken cancellationToken)
    {
        await _database.DeleteAllAsync(AssignmentUpdaterFactory.CollectionName).ConfigureAwait(false);
        foreach (var assignment in _assignments)
        {
            await _database.SaveAsync(AssignmentUpdaterFactory.CollectionName, assignment.Id.ToString(), assignment).ConfigureAwait(false);
        }
    }

    public void Dispose()
    {
    }
}
