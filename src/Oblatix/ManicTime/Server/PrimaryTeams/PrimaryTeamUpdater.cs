/*
 * Clears a user's primary team once it no longer qualifies: all teams are loaded once into a map
 * by Id, then each user is checked against it, and only users whose team is cleared get saved.
 */
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public class PrimaryTeamUpdater
{
	private readonly IUserDatabase _userDatabase;
	private readonly TeamDatabase _teamDatabase;

	public PrimaryTeamUpdater(IUserDatabase userDatabase, TeamDatabase teamDatabase)
	{
		_userDatabase = userDatabase;
		_teamDatabase = teamDatabase;
	}

	/// <summary>
	/// Clears each primary team that can no longer be the user's primary team.
	/// </summary>
	public async Task UpdateAsync(CancellationToken cancellationToken)
	{
		var teamById = (await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(a => a.Id);
		foreach (var user in await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false))
		{
			// Users without a primary team are skipped; a team id absent from the map, or a team
			// refusing the user, clears it.
			if (user.PrimaryTeamId is { } teamId && !(teamById.TryGetValue(teamId, out var team) && team.CanBePrimaryTeamForUser(user.UserId)))
			{
				await _userDatabase.SaveAsync(user.SetPrimaryTeamId(null), cancellationToken).ConfigureAwait(false);
			}
		}
	}
}
