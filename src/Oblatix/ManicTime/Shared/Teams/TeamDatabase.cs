using System.Reactive.Subjects;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Shared.Teams;

/// <summary>
/// Teams are the "teams" collection of the document database; each save is published to the
/// observers.
/// </summary>
public class TeamDatabase : IObservable<TeamSaved>
{
    private const string CollectionName = "teams";

    private readonly DocumentDatabase _database;
    private readonly Subject<TeamSaved> _saved = new();

    public TeamDatabase(DocumentDatabase database)
    {
        _database = database;
    }

    public async Task<IEnumerable<Team>> GetAllAsync(CancellationToken cancellationToken) =>
        await _database.GetAllAsync<Team>(CollectionName).ConfigureAwait(false);

    public Task<Team?> GetAsync(TeamId teamId, CancellationToken cancellationToken) =>
        _database.GetAsync<Team>(CollectionName, teamId.Value.ToString());

    public async Task SaveAsync(Team team, CancellationToken cancellationToken)
    {
        await _database.SaveAsync(CollectionName, team.Id.ToString(), team).ConfigureAwait(false);
        // Published only after the save completes, so a failing save publishes nothing. Observers
        // run synchronously on the saving call.
        _saved.OnNext(new TeamSaved(team));
    }

    public IDisposable Subscribe(IObserver<TeamSaved> observer) => _saved.Subscribe(observer);
}
