/*
 * Stores users as JSON rows in SQLite and their environment-less team memberships in team_members.
 * Every read goes through ReadAsync, which runs a SQL condition, overwrites UserId from the id
 * column and rebuilds SecondaryTeams from all such memberships. GetAsync loads every user and
 * filters in memory with UserDatabaseQuery.Matches. As a result, deleted users never come out of
 * GetAsync, but they do come out of ReadUncachedUsersAsync. SaveAsync inserts when UserId is 0 and
 * updates otherwise. It then syncs memberships and re-reads the row. TryGet, GetOrCreate, Create
 * and Upsert all build on these two paths. The cancellation tokens are not passed to the store.
 */
using Newtonsoft.Json;
using Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Administration.IntranetLookup.Shared;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Users that are not marked as deleted; archived ones are included unless IncludeArchived is false.
/// </summary>
public record UserDatabaseQuery
{
    /// <summary>
    /// This shared instance has no filters. Records with init-only properties can't be changed, and
    /// the With methods return modified copies.
    /// </summary>
    public static UserDatabaseQuery All { get; } = new();

    /// <summary>
    /// Null means no id filter, while an empty array matches no user.
    /// </summary>
    public int[]? UserIds { get; init; }
    public string? UserType { get; init; }
    public string? UserKey { get; init; }
    /// <summary>
    /// Archived users are included unless a query sets this to false.
    /// </summary>
    public bool IncludeArchived { get; init; } = true;

    public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey) =>
        this with { UserType = userType, UserKey = userKey };

    public UserDatabaseQuery WithUserIds(params int[] userIds) => this with { UserIds = userIds };

    /// <summary>
    /// Deleted users never match, whatever the other fields say. For example, UserIds [3] with user
    /// 3 deleted returns nothing.
    /// </summary>
    public bool Matches(ServerUser user) =>
        (UserIds == null || UserIds.Contains(user.UserId)) &&
        (UserType == null || user.UserType == UserType) &&
        (UserKey == null || user.UserKey == UserKey) &&
        (IncludeArchived || !user.Archived) &&
        !user.Deleted;
}

public interface IUserDatabase
{
    Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken);
    Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken);
    Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken);
    Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, int[] userIds);
    Task<List<int>> ReadDeletedUserIdsPageAsync(int pageSize, int offset, CancellationToken cancellationToken);
    Task RemoveAllReferencesToUserAsync(int userId, CancellationToken cancellationToken);
    Task<ServerUser[]> ReadUncachedUsersAsync(CancellationToken cancellationToken);
    Task RemoveAllReferencesToUserWithoutDeletingAppSettingsAsync(int userId, int replacementUserId, CancellationToken cancellationToken);
    Task CreateAsync(UserSourceDto userSource, CancellationToken cancellationToken);
    Task<ServerUser?> TryGetUserAsync(IUserSource userSource, CancellationToken cancellationToken);
    Task UpsertFreshUserRecordAsync(ServerUser user, IUserSource userSource, CancellationToken cancellationToken);
    Task<ServerUser> GetOrCreateAsync(IUserSource userSource, CancellationToken cancellationToken);
    Task<int> GetUserCountAsync(CancellationToken cancellationToken);
    Task<ServerUser[]> GetUserPageAsync(int pageSize, int offset, CancellationToken cancellationToken);
    Task<bool> AnyAdministratorExistsAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Users are stored as JSON rows in the users table. A user's team memberships (its primary team
/// and its secondary teams) are rows of team_members without an environment.
/// </summary>
public class UserDatabase(SqliteStore store, TeamDatabase teamDatabase) : IUserDatabase
{
    /// <summary>
    /// This SQL fragment reads the Deleted flag from the stored JSON, where SQLite's json_extract
    /// gives 0 for false. The count, page and administrator queries share it.
    /// </summary>
    private const string NotDeleted = "json_extract(data, '$.Deleted') = 0";

    /// <summary>
    /// Every user row is read and filtered in C#, so none of the query fields reach SQL.
    /// </summary>
    public async Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken) =>
        (await ReadAsync("").ConfigureAwait(false)).Where(query.Matches).ToArray();

    public async Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken)
    {
        // The JSON holds every property except the JsonIgnore'd teams and roles, UserId included.
        // ReadAsync later overwrites UserId from the id column.
        var data = JsonConvert.SerializeObject(user);
        var userId = user.UserId;
        // A UserId of 0 marks a new user: the row is inserted and the id comes from InsertAsync's
        // result.
        if (userId == 0)
        {
            userId = (int)await store.InsertAsync("INSERT INTO users(user_type, user_key, data, updated) VALUES($0, $1, $2, $3)",
                user.UserType, user.UserKey, data, SqliteStore.Now()).ConfigureAwait(false);
        }
        else
        {
            await store.ExecuteAsync("UPDATE users SET user_type = $0, user_key = $1, data = $2, updated = $3 WHERE id = $4",
                user.UserType, user.UserKey, data, SqliteStore.Now(), userId).ConfigureAwait(false);
        }

        // This builds the team set to keep from the secondary team ids plus the primary id, drops
        // 0 for "no primary" and removes duplicates. For example, secondaries 4 and 7 with primary
        // 4 give [4,7].
        var teamIds = user.SecondaryTeams.Select(t => t.Id).Append(user.PrimaryTeamId ?? 0).Where(id => id != 0).Distinct().ToArray();
        // Environment-less memberships outside the set are removed, while rows that have an
        // environment are left alone.
        await store.ExecuteAsync("DELETE FROM team_members WHERE user_id = $0 AND environment_id IS NULL AND team_id NOT IN (SELECT value FROM json_each($1))",
            userId, JsonConvert.SerializeObject(teamIds)).ConfigureAwait(false);
        // Only missing memberships are inserted, so saving the same user twice leaves the rows
        // unchanged.
        await store.ExecuteAsync("""
            INSERT INTO team_members(team_id, user_id) SELECT value, $0 FROM json_each($1)
            WHERE value NOT IN (SELECT team_id FROM team_members WHERE user_id = $0 AND environment_id IS NULL)
            """, userId, JsonConvert.SerializeObject(teamIds)).ConfigureAwait(false);

        // The re-read returns the stored id and a SecondaryTeams array rebuilt from team_members,
        // with the primary team excluded.
        return (await ReadAsync("WHERE id = $0", userId).ConfigureAwait(false)).Single();
    }

    public Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken) =>
        GetAsync(UserDatabaseQuery.All, cancellationToken);

    public Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, int[] userIds) =>
        GetAsync(UserDatabaseQuery.All.WithUserIds(userIds), cancellationToken);

    /// <summary>
    /// This pages deleted users by id, and the offset counts rows, not pages.
    /// </summary>
    public Task<List<int>> ReadDeletedUserIdsPageAsync(int pageSize, int offset, CancellationToken cancellationToken) =>
        store.QueryAsync("SELECT id FROM users WHERE json_extract(data, '$.Deleted') = 1 ORDER BY id LIMIT $0 OFFSET $1",
            r => r.GetInt32(0), pageSize, offset);

    public async Task RemoveAllReferencesToUserAsync(int userId, CancellationToken cancellationToken)
    {
        // Tags are deleted before timelines because they are found through the timelines subquery;
        // in the other order they would be left behind. Memberships of every environment go, but
        // the users row itself stays.
        await store.ExecuteAsync("""
            DELETE FROM team_members WHERE user_id = $0;
            DELETE FROM user_roles WHERE user_id = $0;
            DELETE FROM reports WHERE user_id = $0;
            DELETE FROM tags WHERE timeline_key IN (SELECT timeline_key FROM timelines WHERE user_id = $0);
            DELETE FROM timelines WHERE user_id = $0;
            """, userId).ConfigureAwait(false);
    }

    /// <summary>
    /// This is the same read as GetAsync without the Matches filter, so deleted users are included.
    /// </summary>
    public Task<ServerUser[]> ReadUncachedUsersAsync(CancellationToken cancellationToken) => ReadAsync("");

    public async Task RemoveAllReferencesToUserWithoutDeletingAppSettingsAsync(int userId, int replacementUserId, CancellationToken cancellationToken)
    {
        // This hands every row to the replacement user instead of deleting it. Tags follow their
        // timelines by key, so they need no update.
        await store.ExecuteAsync("""
            UPDATE team_members SET user_id = $1 WHERE user_id = $0;
            UPDATE user_roles SET user_id = $1 WHERE user_id = $0;
            UPDATE reports SET user_id = $1 WHERE user_id = $0;
            UPDATE timelines SET user_id = $1 WHERE user_id = $0;
            """, userId, replacementUserId).ConfigureAwait(false);
    }

    public async Task CreateAsync(UserSourceDto userSource, CancellationToken cancellationToken)
    {
        // The username serves as both key and username and is stored as given, without
        // lower-casing.
        var user = ServerUser.CreateNew(userSource.IsAdUser ? "Windows" : "ManicTime", userSource.Username!,
            userSource.Username!, userSource.Name ?? "", userSource.Email);
        // CreateNew already derives IsAdUser from the chosen type, which here follows the same
        // flag.
        user.IsAdUser = userSource.IsAdUser;
        user.IsAutomaticLogon = userSource.IsAutomaticLogon;
        await SaveAsync(user, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Matches skips deleted users, so a deleted user with the same type and key reads as absent.
    /// </summary>
    public async Task<ServerUser?> TryGetUserAsync(IUserSource userSource, CancellationToken cancellationToken) =>
        (await GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey), cancellationToken)
            .ConfigureAwait(false)).FirstOrDefault();

    /// <summary>
    /// This changes the passed instance itself before saving and clears Deleted. DisplayName,
    /// e-mail and teams are kept.
    /// </summary>
    public async Task UpsertFreshUserRecordAsync(ServerUser user, IUserSource userSource, CancellationToken cancellationToken)
    {
        user.Deleted = false;
        user.UserType = userSource.UserType;
        user.UserKey = userSource.UserKey;
        user.Username = userSource.Username;
        user.UserSourceGuid = userSource.UserSourceGuid;
        await SaveAsync(user, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerUser> GetOrCreateAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        var user = await TryGetUserAsync(userSource, cancellationToken).ConfigureAwait(false);
        if (user != null)
        {
            return user;
        }

        // Details are only requested when no user exists, with a ten-second timeout. A null result
        // leaves the display name empty and the e-mail null.
        var details = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false);
        user = ServerUser.CreateNew(userSource.UserType, userSource.UserKey, userSource.Username ?? "", details?.Name ?? "", details?.Email);
        user.UserSourceGuid = userSource.UserSourceGuid;
        // This returns the re-read row, so the caller gets the new id.
        return await SaveAsync(user, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Archived users are counted here and deleted ones are not.
    /// </summary>
    public async Task<int> GetUserCountAsync(CancellationToken cancellationToken) =>
        (await store.QueryAsync($"SELECT COUNT(*) FROM users WHERE {NotDeleted}", r => r.GetInt32(0)).ConfigureAwait(false)).Single();

    public Task<ServerUser[]> GetUserPageAsync(int pageSize, int offset, CancellationToken cancellationToken) =>
        ReadAsync($"WHERE {NotDeleted} ORDER BY id LIMIT $0 OFFSET $1", pageSize, offset);

    /// <summary>
    /// An administrator is a non-deleted user flagged by the configuration file or holding any role
    /// whose is_administrator is 1.
    /// </summary>
    public async Task<bool> AnyAdministratorExistsAsync(CancellationToken cancellationToken) =>
        (await store.QueryAsync($"""
            SELECT COUNT(*) FROM users WHERE {NotDeleted} AND (json_extract(data, '$.IsAdministratorByConfigurationFile') = 1
            OR id IN (SELECT user_id FROM user_roles JOIN roles ON roles.id = user_roles.role_id WHERE roles.is_administrator = 1))
            """, r => r.GetInt32(0)).ConfigureAwait(false)).Single() > 0;

    private async Task<ServerUser[]> ReadAsync(string condition, params object?[] parameters)
    {
        // The condition is appended to the SQL text as is, and the parameters bind $0, $1 and so
        // on.
        var users = await store.QueryAsync("SELECT id, data FROM users " + condition, r =>
        {
            var user = JsonConvert.DeserializeObject<ServerUser>(r.GetString(1))!;
            user.UserId = r.GetInt32(0);
            return user;
        }, parameters).ConfigureAwait(false);

        // All environment-less memberships are loaded, whichever users the condition picked.
        var memberships = await store.QueryAsync("SELECT user_id, team_id FROM team_members WHERE environment_id IS NULL",
            r => (UserId: r.GetInt32(0), TeamId: r.GetInt32(1))).ConfigureAwait(false);
        // Teams that the team database does not return are dropped from SecondaryTeams through the
        // ContainsKey check.
        var teams = (await teamDatabase.GetTeamsAsync(memberships.Select(m => m.TeamId).Distinct().ToArray(), CancellationToken.None)
            .ConfigureAwait(false)).ToDictionary(t => t.Id);
        foreach (var user in users)
        {
            // For example, memberships 4 and 7 with primary 4 give SecondaryTeams of team 7 only.
            user.SecondaryTeams = memberships.Where(m => m.UserId == user.UserId && m.TeamId != user.PrimaryTeamId && teams.ContainsKey(m.TeamId))
                .Select(m => teams[m.TeamId]).ToArray();
        }
        return users.ToArray();
    }
}
