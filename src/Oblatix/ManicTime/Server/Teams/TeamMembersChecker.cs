/*
 * Finds the users the current user may act on through team administration: all teams are loaded,
 * members are picked in memory, and those users are then fetched in one call.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Teams;

public class TeamMembersChecker
{
    private readonly IUserAccessor _userAccessor;
    private readonly TeamDatabase _teamDatabase;
    private readonly IUserDatabase _userDatabase;

    public TeamMembersChecker(IUserAccessor userAccessor, TeamDatabase teamDatabase, IUserDatabase userDatabase)
    {
        _userAccessor = userAccessor;
        _teamDatabase = teamDatabase;
        _userDatabase = userDatabase;
    }

    /// <summary>
    /// A team's administrators are authorized for every operation on the team's other members.
    /// </summary>
    public async Task<IEnumerable<ServerUser>> GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation operation, CancellationToken cancellationToken)
    {
        // With UserContextAccessor outside any user context, User is null and this line throws.
        var currentUserId = _userAccessor.User.UserId;
        var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // Members of every team the user administers, without the user and without repeats; user 1
        // administering teams {1,2,3} and {3,4} gives 2, 3 and 4.
        var memberIds = teams
            .Where(a => a.Administrators.Contains(currentUserId))
            .SelectMany(a => a.Members)
            .Select(a => a.UserId)
            .Where(a => a != currentUserId)
            .Distinct()
            .ToArray();
        return await _userDatabase.GetUsersAsync(cancellationToken, memberIds).ConfigureAwait(false);
    }
}
