/*
 * Stores teams and their members in SQLite and pushes each saved team to subscribers. Every read
 * loads all teams and all memberships and joins them in memory, so fetching by id still costs a
 * full read. TeamMembersChecker builds on those reads to list the members who share a team not
 * marked for deletion with the current user.
 */
using System.Reactive.Subjects;
using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Shared.Teams;

public record TeamMember(int UserId, string? EnvironmentId);

public class Team
{
    /// <summary>
    /// 0 means not yet stored; SaveAsync then inserts the team and sets the new id.
    /// </summary>
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public bool IsMarkedForDeletion { get; set; }
    public List<TeamMember> Members { get; set; } = [];
}

public record TeamSaved(Team Team);

/// <summary>
/// Teams and their members; every save is published to the subscribers as a TeamSaved.
/// </summary>
public class TeamDatabase(SqliteStore store) : IObservable<TeamSaved>
{
    private readonly Subject<TeamSaved> _teamSaved = new();

    public IDisposable Subscribe(IObserver<TeamSaved> observer) => _teamSaved.Subscribe(observer);

    public async Task<Team> GetTeamAsync(int teamId, CancellationToken cancellationToken) =>
        (await GetTeamsAsync([teamId], cancellationToken).ConfigureAwait(false)).SingleOrDefault()
        ?? throw new NotFoundException($"Team {teamId} not found!");

    public async Task<IEnumerable<Team>> GetTeamsAsync(int[] teamIds, CancellationToken cancellationToken) =>
        (await GetAllTeamsAsync(cancellationToken).ConfigureAwait(false)).Where(t => teamIds.Contains(t.Id)).ToArray();

    public async Task<Team[]> GetAllTeamsAsync(CancellationToken cancellationToken)
    {
        var teams = await store.QueryAsync("SELECT id, name, marked_for_deletion FROM teams ORDER BY id",
            r => new Team { Id = r.GetInt32(0), Name = r.GetString(1), IsMarkedForDeletion = r.GetBoolean(2) }).ConfigureAwait(false);
        var members = await store.QueryAsync("SELECT team_id, user_id, environment_id FROM team_members",
            r => (TeamId: r.GetInt32(0), Member: new TeamMember(r.GetInt32(1), r.IsDBNull(2) ? null : r.GetString(2)))).ConfigureAwait(false);
        foreach (var team in teams)
        {
            // Memberships whose team id matches no team are left out.
            team.Members = members.Where(m => m.TeamId == team.Id).Select(m => m.Member).ToList();
        }
        return teams.ToArray();
    }

    public async Task<Team> SaveAsync(Team team, CancellationToken cancellationToken)
    {
        if (team.Id == 0)
        {
            team.Id = (int)await store.InsertAsync("INSERT INTO teams(name, marked_for_deletion, updated) VALUES($0, $1, $2)",
                team.Name, team.IsMarkedForDeletion, SqliteStore.Now()).ConfigureAwait(false);
        }
        else
        {
            await store.ExecuteAsync("UPDATE teams SET name = $0, marked_for_deletion = $1, updated = $2 WHERE id = $3",
                team.Name, team.IsMarkedForDeletion, SqliteStore.Now(), team.Id).ConfigureAwait(false);
        }
        // The member list is replaced wholesale: old rows are deleted, then the list goes in as
        // one JSON array that SQLite's json_each unpacks. The json_extract paths must match the
        // serialized property names UserId and EnvironmentId, so renaming those TeamMember
        // properties breaks member saving.
        await store.ExecuteAsync("""
            DELETE FROM team_members WHERE team_id = $0;
            INSERT INTO team_members(team_id, user_id, environment_id)
            SELECT $0, json_extract(value, '$.UserId'), json_extract(value, '$.EnvironmentId') FROM json_each($1);
            """, team.Id, JsonConvert.SerializeObject(team.Members)).ConfigureAwait(false);

        // Published after both writes, synchronously on the caller's thread, so subscribers see
        // the stored state.
        _teamSaved.OnNext(new TeamSaved(team));
        return team;
    }
}

/// <summary>
/// A user may act on the other members of the teams it belongs to.
/// </summary>
public class TeamMembersChecker(TeamDatabase teamDatabase, IUserAccessor userAccessor)
{
    public async Task<IEnumerable<TeamMember>> GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation operation, CancellationToken cancellationToken)
    {
        var currentUserId = userAccessor.User.UserId;
        var teams = await teamDatabase.GetAllTeamsAsync(cancellationToken).ConfigureAwait(false);
        // Teams marked for deletion are skipped, and the current user never appears in the result.
        // A member who shares two teams with the current user appears twice, because nothing
        // removes duplicates.
        return teams.Where(t => !t.IsMarkedForDeletion && t.Members.Any(m => m.UserId == currentUserId))
            .SelectMany(t => t.Members)
            .Where(m => m.UserId != currentUserId)
            .ToArray();
    }
}
