namespace Oblatix.ManicTime.Shared.Timelines;

public interface ITimelineService
{
    Task<IEnumerable<Timeline>> GetTimelinesAsync(CancellationToken cancellationToken);

    /// <summary>
    /// A null result means no timeline has that key.
    /// </summary>
    Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);

    Task DeleteTimelineAsync(string timelineKey, string reason, CancellationToken cancellationToken = default);
}
