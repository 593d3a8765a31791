using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;

/// <summary>
/// Works on a copy of the assignments it covers; CommitAsync stores what is left of them.
/// </summary>
public sealed class AssignmentUpdater : IDisposable
{
    private readonly DocumentDatabase _database;
    private readonly Func<Assignment, bool> _covers;
    private readonly List<Assignment> _assignments;

    internal AssignmentUpdater(DocumentDatabase database, Func<Assignment, bool> covers, List<Assignment> assignments)
    {
        _database = database;
        _covers = covers;
        _assignments = assignments;
    }

    public void DeleteAll() => _assignments.Clear();

    public void DeleteRange(Func<Assignment, bool> predicate) => _assignments.RemoveAll(a => predicate(a));

    public async Task CommitAsync(CancellationToken cancellationToken)
    {
        // Every stored assignment the filter covers is removed first, then the kept ones are
        // written back. Covered assignments deleted from the list stay gone.
        await _database.DeleteAllAsync(AssignmentUpdaterFactory.CollectionName, _covers).ConfigureAwait(false);
        foreach (var assignment in _assignments)
        {
            await _database.SaveAsync(AssignmentUpdaterFactory.CollectionName, assignment.Id.ToString(), assignment).ConfigureAwait(false);
        }
    }

    public void Dispose()
    {
    }
}
