/*
 * A team can be a user's primary team only when that user is a member with no EnvironmentId.
 */
using System.Linq;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public static class PrimaryTeamExtensions
{
	public static bool CanBePrimaryTeamForUser(this Team team, int userId)
	{
		return team.Members.Any(a => a.UserId == userId && a.EnvironmentId == null);
	}
}
