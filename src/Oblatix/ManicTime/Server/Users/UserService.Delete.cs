/*
 * Deletes a user by id and, through private helpers, removes data tied to that user: custom
 * work-time entries that list the user and timelines the user owns. Delete loads the user, stops
 * if there is no such user or it is already deleted, saves the deleted state, then passes the
 * saved user to RemoveAllUserReferencesAsync. The file also looks up a single user by identity.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using System.Collections.Concurrent;
using Timeline = Oblatix.ManicTime.Shared.Timelines.Timeline;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task Delete(int userId, CancellationToken cancellationToken = default)
    {
        using var profiler = Profiler.Task("UserService.Delete");
        var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All
                            .WithUserIds(userId),
                        cancellationToken).ConfigureAwait(false))
                    .SingleOrDefault();
        // A missing or already-deleted user returns quietly, so a repeated call for the same id
        // does nothing.
        if (user is null or { Deleted: true })
            return;

        // The user returned by SaveAsync, already in its deleted state, is the one handed on for
        // reference cleanup.
        user = await _userDatabase.SaveAsync(user.Delete(), cancellationToken).ConfigureAwait(false);
        await RemoveAllUserReferencesAsync(user, cancellationToken).ConfigureAwait(false);
    }

    private async Task DeleteCustomWorkTimeAsync(int userId, CancellationToken cancellationToken)
    {
        var snapshot = _globalAppSettings.GetSnapshot();
        // OpenIdConnect authentication with multitenancy uses the default updater; any other
        // combination uses the global-scope updater.
        using var settings = snapshot.AuthenticationType() == "OpenIdConnect" &&
                             snapshot.MultitenancyEnabled()
            ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None)
            : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);

        var customWorkTimeSettings = settings
            .GetWorkTimeCustomWorkTime();
        var workTimes = customWorkTimeSettings
            .Where(t => t.ApplicableUserIds.Contains(userId))
            .ToArray();
        // Nothing is committed when no entry lists the user.
        if (!workTimes.Any())
            return;

        // Whole entries are removed, not just the user's id: an entry applicable to users 3 and 7
        // disappears when user 3 is deleted.
        customWorkTimeSettings.RemoveRange(workTimes);
        settings.SetWorkTimeCustomWorkTime(customWorkTimeSettings);
        await settings.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task DeleteUserTimelinesAsync(
        int userId,
        CancellationToken cancellationToken)
    {
        var timelines = await _timelineService.GetTimelinesAsync(cancellationToken)
                                              .ConfigureAwait(false);
        // Owned timelines are deleted one after another.
        foreach (var timeline in timelines.Where(t => t.OwnerId == userId))
            await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, "DeleteUser", cancellationToken: cancellationToken)
                                  .ConfigureAwait(false);
    }

    async Task<ServerUser?> IUserService.FirstOrDefaultByIdentityAsync(
        ManicTimeUser manicTimeUser,
        CancellationToken cancellationToken)
    {
        using var profiler = Profiler.Task();
        var users = await _userDatabase.GetAsync(
            UserDatabaseQuery.All.WithUserIdentity(manicTimeUser),
            cancellationToken).ConfigureAwait(false);
        // SingleOrDefault throws when more than one user matches the identity and returns null
        // when none does.
        return users.SingleOrDefault();
    }
}
