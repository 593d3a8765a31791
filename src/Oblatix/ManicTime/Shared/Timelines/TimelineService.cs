using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>
/// Timelines are the "timelines" collection of the document database, keyed by timeline key.
/// </summary>
public class TimelineService : ITimelineService
{
    private const string CollectionName = "timelines";

    private readonly DocumentDatabase _database;
    private readonly ILogger<TimelineService> _logger;

    public TimelineService(DocumentDatabase database, ILogger<TimelineService> logger)
    {
        _database = database;
        _logger = logger;
    }

    public async Task<IEnumerable<Timeline>> GetTimelinesAsync(CancellationToken cancellationToken) =>
        await _database.GetAllAsync<Timeline>(CollectionName).ConfigureAwait(false);

    public Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken) =>
        _database.GetAsync<Timeline>(CollectionName, timelineKey);

    public async Task DeleteTimelineAsync(string timelineKey, string reason, CancellationToken cancellationToken = default)
    {
        // Logged only after the delete completes, so a failing delete logs nothing.
        await _database.DeleteAsync(CollectionName, timelineKey).ConfigureAwait(false);
        _logger.LogInformation("Timeline {TimelineKey} deleted: {Reason}", timelineKey, reason);
    }
}
