/*
 * A team qualifies for a user only if that user has a membership in it with a null EnvironmentId.
 */
using Oblatix.ManicTime.Shared.Teams;
using System.Linq;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public static class PrimaryTeamExtensions
{
	public static bool CanBePrimaryTeamForUser(this Team team, int userId)
	{
		return team.Members.Any(a => a.UserId == userId && a.EnvironmentId == null);
	}
}
