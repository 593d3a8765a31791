using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;

namespace Oblatix.ManicTime.Server.Users.Filtering;

public class VisibleUsersChecker
{
    private readonly IUserAccessor _userAccessor;
    private readonly IUserDatabase _userDatabase;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly TeamMembersChecker _teamMembersChecker;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public VisibleUsersChecker(
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        IUserAccessor userAccessor,
        IUserDatabase userDatabase,
        IMultitenancySettings multitenancySettings,
        TeamMembersChecker teamMembersChecker)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _userAccessor = userAccessor;
        _userDatabase = userDatabase;
        _multitenancySettings = multitenancySettings;
        _teamMembersChecker = teamMembersChecker;
    }

    /// <summary>
    /// Finds users which the current user can see.
    /// </summary>
    public async Task<ServerUser[]> GetAllUsersVisibleToCurrentUserAsync(CancellationToken cancellationToken = default)
    {
        return await GetUsersVisibleToCurrentUserAsync(null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Finds users which the current user can see
    /// and which are in the list of <paramref name="userIdsToCheck"/>.
    /// </summary>
    /// <param name="userIdsToCheck">
    /// If user ids are provided, only requested users are returned.
    /// If value is <see langword="null"/>, all visible users are returned.
    /// If empty array is provided, an empty array is returned - no users are checked.
    /// </param>
    /// <remarks>
    /// Since not all users might be visible to the current user, returned users might have gaps in their ids.
    /// </remarks>
    public async Task<ServerUser[]> GetUsersVisibleToCurrentUserAsync(
        int[] userIdsToCheck,
        CancellationToken cancellationToken = default)
    {
        // Null means every user. An empty array returns empty before any settings or database
        // access.
        if (userIdsToCheck?.Length == 0)
        {
            return Array.Empty<ServerUser>();
        }

        // When multitenancy is enabled, the user can see ONLY their own user.
        if (_multitenancySettings.Enabled)
        {
            // The current user object is returned as is, without reading the database. For
            // example, ids [5, 7] with current user 5 return only user 5.
            return userIdsToCheck is null || userIdsToCheck.Contains(_userAccessor.User.UserId) ?
                new[] { _userAccessor.User } : // Return the user which the server expects as the current user.
                Array.Empty<ServerUser>();
        }

        // When current user is the only one requested, there is no need to perform database queries or even check permissions.
        if (userIdsToCheck?.Length == 1 && userIdsToCheck[0] == _userAccessor.User.UserId)
        {
            return new[] { _userAccessor.User };
        }

        // Otherwise, use the database connection and find all users or the requested ones.
        var users = userIdsToCheck is not null ?
            await _userDatabase.GetUsersAsync(cancellationToken, userIdsToCheck).ConfigureAwait(false) :
            await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);

        // Super admin is always authorized.
        if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ViewUsers))
        {
            return users;
        }

        // Get all team members which the user has access to.
        // This can be calculated locally since all users were already retrieved and we have all team information.
        var otherReturnUsers = await _teamMembersChecker.GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation.ViewUsers, cancellationToken).ConfigureAwait(false);
        // The current user is added so they always stay visible. The set removes them if they are
        // also a team member.
        var returnUserIds = otherReturnUsers.Select(a => a.UserId).Append(_userAccessor.User.UserId).ToHashSet();

        // Requested users outside the caller's teams are dropped silently, and database order is
        // kept.
        return users.Where(a => returnUserIds.Contains(a.UserId)).ToArray();
    }
}
