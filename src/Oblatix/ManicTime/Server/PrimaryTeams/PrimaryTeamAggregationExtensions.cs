/*
 * Groups items by their user's primary team and drops items whose team cannot be resolved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public static class PrimaryTeamAggregationExtensions
{
	public static IEnumerable<IGrouping<Team, T>> GroupByPrimaryTeam<T>(this IEnumerable<T> source,
		Func<T, ServerUser> getUser, IReadOnlyDictionary<int, Team> teamById)
	{
		return source.GroupByPrimaryTeam(a =>
		{
			var user = getUser(a);

			// A null user, a missing PrimaryTeamId, or an ID absent from teamById all yield null,
			// which the second overload filters out.
			if (user?.PrimaryTeamId != null)
			{
				return teamById.GetValueOrDefault(user.PrimaryTeamId.Value);
			}

			return null;
		});
	}


	public static IEnumerable<IGrouping<Team, T>> GroupByPrimaryTeam<T>(this IEnumerable<T> source,
		Func<T, Team?> getPrimaryTeam)
	{
		// Items share a group only when the lookup returns Team objects that are equal under
		// Team's own equality.
		return source.Select(a => new { Item = a, Team = getPrimaryTeam(a) })
			.Where(a => a.Team != null)
			.GroupBy(a => a.Team!, a => a.Item);
	}
}
