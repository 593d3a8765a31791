/*
 * Groups items by their user's primary team. Items are dropped when the user, its PrimaryTeamId or
 * the matching entry in teamById is missing. The ServerUser overload maps each item to a Team and
 * delegates to the Team-selector overload, which filters out null teams and groups the rest.
 */
using System.Collections.Generic;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using System;
using System.Linq;


namespace Oblatix.ManicTime.Server.PrimaryTeams;

public static class PrimaryTeamAggregationExtensions
{
	public static IEnumerable<IGrouping<Team, T>> GroupByPrimaryTeam<T>(
        this IEnumerable<T> source,
        Func<T, ServerUser> getUser,
        IReadOnlyDictionary<int, Team> teamById)
	{
		return source.GroupByPrimaryTeam(a =>
        {
            var user = getUser(a);

            if (user?.PrimaryTeamId is null)
                return null;

            return teamById.GetValueOrDefault(user.PrimaryTeamId.Value);
        });
	}

	public static IEnumerable<IGrouping<Team, T>> GroupByPrimaryTeam<T>(
		this IEnumerable<T> source,
		Func<T, Team?> getPrimaryTeam)
	{
		return source
			.Select(a => new
			{
				Item = a,
				Team = getPrimaryTeam(a)
			})
			.Where(a => a.Team is not null)
			.GroupBy(a => a.Team, a => a.Item)!;
	}

}
