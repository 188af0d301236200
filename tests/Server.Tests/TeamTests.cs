/*
 * Tests of primary teams and the merge of a timeline into its owner's server tag timeline. Team
 * saves are followed by polling the user record until the primary team assigned in the background
 * shows up. The merge test seeds the SQLite store directly and runs the controller service in a
 * scope with a chosen authorization token.
 */
using Autofac;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.PrimaryTeams;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class TeamTests
{
    [Fact]
    public async Task TeamSavesGiveUsersThePrimaryTeamTheRuleAllows()
    {
        using var server = new TestServer();
        var users = server.Get<IUserDatabase>();
        var teams = server.Get<TeamDatabase>();
        var ann = await users.SaveAsync(ServerUser.CreateNew("ManicTime", "ann", "ann", "Ann", null), CancellationToken.None);
        // A membership tied to computer "pc" covers only that device.
        var device = await teams.SaveAsync(new Team { Name = "Device", Members = [new(ann.UserId, "pc")] }, CancellationToken.None);

        var team = await teams.SaveAsync(new Team { Name = "Team", Members = [new(ann.UserId, null)] }, CancellationToken.None);
        // A whole-user membership lets the team become Ann's primary team. The change lands in the
        // background, so the test polls for it.
        Assert.Equal(team.Id, (await WaitForPrimaryTeamAsync(users, ann.UserId, team.Id)).PrimaryTeamId);

        team.Members = [];
        await teams.SaveAsync(team, CancellationToken.None);
        // Removing Ann from the team clears her primary team.
        Assert.Null((await WaitForPrimaryTeamAsync(users, ann.UserId, null)).PrimaryTeamId);
        // A device-only membership cannot make a team primary.
        Assert.False(device.CanBePrimaryTeamForUser(ann.UserId));
    }

    /// <summary>
    /// Reads the user up to 51 times, 100 ms apart, about five seconds in all. If the expected team
    /// never appears, it returns the last read anyway, so the caller's assertion shows the actual
    /// value.
    /// </summary>
    private static async Task<ServerUser> WaitForPrimaryTeamAsync(IUserDatabase users, int userId, int? teamId)
    {
        for (var i = 0; ; i++)
        {
            var user = (await users.GetUsersAsync(CancellationToken.None, [userId])).Single();
            if (user.PrimaryTeamId == teamId || i == 50)
            {
                return user;
            }
            await Task.Delay(100);
        }
    }

    [Fact]
    public void UsersAreGroupedByKnownPrimaryTeams()
    {
        var team = new Team { Id = 1, Name = "T" };
        var users = new[] { new ServerUser { UserId = 1, PrimaryTeamId = 1 }, new ServerUser { UserId = 2, PrimaryTeamId = 2 }, new ServerUser { UserId = 3 } };

        // User 2's team 2 is missing from the dictionary and user 3 has none, so only user 1 forms
        // a group.
        var groups = users.GroupByPrimaryTeam(u => u, new Dictionary<int, Team> { [1] = team }).ToArray();

        Assert.Equal(team, Assert.Single(groups).Key);
        Assert.Equal([1], groups[0].Select(u => u.UserId));
    }

    [Fact]
    public async Task MergeMovesTagsIntoTheOwnersServerTagTimelineAndDeletesTheSource()
    {
        using var server = new TestServer();
        var store = server.Get<SqliteStore>();
        // Timeline rows are key, owner user id, type and timestamp, with $0 bound to
        // SqliteStore.Now(). User 1 owns 'source' and the ServerTags 'server', while user 2 owns
        // only 'lonely'.
        await store.ExecuteAsync("""
            INSERT INTO timelines VALUES('source', 1, 'Tags', $0), ('server', 1, 'ServerTags', $0), ('lonely', 2, 'Tags', $0);
            INSERT INTO tags VALUES('source', '2026-01-01T09:00', '2026-01-01T10:00', 'new'),
                ('server', '2026-01-01T09:30', '2026-01-01T11:00', 'overlapping'), ('server', '2026-01-01T12:00', '2026-01-01T13:00', 'kept');
            """, SqliteStore.Now());

        // A new lifetime scope per call keeps the token set for that call only.
        async Task MergeAsync(string key, AuthorizationToken token)
        {
            await using var scope = server.Get<ILifetimeScope>().BeginLifetimeScope();
            scope.Resolve<IAuthorizationTokenAccessor>().Token = token;
            await scope.Resolve<MyTimelinesControllerService>().MergeTimelineIntoServerTagTimelineAsync(key, CancellationToken.None);
        }

        // A None token is refused before the timeline is even looked up.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => MergeAsync("source", AuthorizationToken.None));
        await Assert.ThrowsAsync<NotFoundException>(() => MergeAsync("missing", AuthorizationToken.All));
        // The owner of 'lonely' has no ServerTags timeline to merge into.
        await Assert.ThrowsAsync<OperationValidationException>(() => MergeAsync("lonely", AuthorizationToken.All));
        // 'server' is itself the ServerTags timeline, so merging it is refused.
        await Assert.ThrowsAsync<OperationValidationException>(() => MergeAsync("server", AuthorizationToken.All));
        await MergeAsync("source", AuthorizationToken.All);

        // The 09:00-10:00 tag 'new' replaced 'overlapping' (09:30-11:00), which overlapped it,
        // while 'kept' at 12:00 stayed.
        Assert.Equal(["kept", "new"], await store.QueryAsync("SELECT name FROM tags WHERE timeline_key = 'server' ORDER BY name", r => r.GetString(0)));
        // The merged source timeline was deleted.
        Assert.Equal(["lonely", "server"], await store.QueryAsync("SELECT timeline_key FROM timelines ORDER BY timeline_key", r => r.GetString(0)));
    }
}
