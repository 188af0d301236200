using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

/// <summary>
/// Gives every user whose primary team no longer can be its primary team the first team that can,
/// or none.
/// </summary>
public class PrimaryTeamUpdater(TeamDatabase teamDatabase, IUserDatabase userDatabase)
{
	public async Task UpdateAsync(CancellationToken cancellationToken)
	{
		var teams = (await teamDatabase.GetAllTeamsAsync(cancellationToken).ConfigureAwait(false))
			.Where(t => !t.IsMarkedForDeletion)
			.ToArray();

		foreach (var user in await userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false))
		{
			var primaryTeam = teams.FirstOrDefault(t => t.Id == user.PrimaryTeamId);
			if (primaryTeam != null && primaryTeam.CanBePrimaryTeamForUser(user.UserId))
			{
				continue;
			}

			var newPrimaryTeamId = teams.FirstOrDefault(t => t.CanBePrimaryTeamForUser(user.UserId))?.Id;
			if (newPrimaryTeamId != user.PrimaryTeamId)
			{
				await userDatabase.SaveAsync(user.SetPrimaryTeamId(newPrimaryTeamId), cancellationToken).ConfigureAwait(false);
			}
		}
	}
}
