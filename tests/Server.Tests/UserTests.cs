/*
 * Tests of UserService and the user database on a fresh TestServer for each test, which xUnit
 * creates per test and disposes through Dispose. They cover creating users on join, deleting users
 * and their references, password resets, locking, mail errors, primary teams, duplicate Windows
 * usernames, allowed operations and user visibility.
 */
using Autofac;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Setup;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using Server.Stubs;

namespace Server.Tests;

public class UserTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new test class for each test, so every test gets its own server and folder.
    /// </summary>
    private readonly TestServer _server = new();
    private readonly UserService _users;
    private readonly IUserDatabase _database;

    public UserTests()
    {
        _users = _server.Get<UserService>();
        _database = _server.Get<IUserDatabase>();
    }

    public void Dispose() => _server.Dispose();

    /// <summary>
    /// Joins as if the user signed in with the X-User header under the given name, creating the
    /// user when missing.
    /// </summary>
    private async Task<ServerUser> JoinAsync(string name) =>
        (await _users.GetOrCreateUserAsync(new HeaderUserSource(name), CancellationToken.None)).User;

    /// <summary>
    /// Reads from the database bypassing any cache, so the test sees what was stored.
    /// </summary>
    private async Task<ServerUser> ReadAsync(int userId) =>
        (await _database.ReadUncachedUsersAsync(CancellationToken.None)).Single(u => u.UserId == userId);

    /// <summary>
    /// Applies the optional change, such as Lock or Delete, to the new user before saving it.
    /// </summary>
    private async Task<ServerUser> SaveManicTimeUserAsync(string name, Func<ServerUser, ServerUser>? change = null) =>
        await _database.SaveAsync((change ?? (u => u))(ServerUser.CreateNew("ManicTime", name, name, name, null)), CancellationToken.None);

    [Fact]
    public async Task JoinCreatesTheFirstUserAsAdministratorAndTheNextInTheDefaultTeam()
    {
        var team = await _server.Get<TeamDatabase>().SaveAsync(new Team { Name = "Default" }, CancellationToken.None);
        // Users who join after this are placed in the Default team.
        await _server.AppSettings.SetAsync(SetupSettings.AssignJoinedUsersToDefaultTeamSetting, new TeamSetting { PrimaryTeamId = team.Id }, CancellationToken.None);

        var first = await JoinAsync("Ann");
        var second = await JoinAsync("Bob");
        // "ANN" matches the existing user regardless of case, and the stored Username takes the
        // new spelling.
        var renamed = await JoinAsync("ANN");

        // The UserKey is stored in lower case, while Username and DisplayName keep the spelling
        // given at join.
        Assert.Equal(("Ann", "ann", "Ann"), (first.Username, first.UserKey, first.DisplayName));
        // Only the first user to join becomes administrator.
        Assert.True(first.IsAdministratorByConfigurationFile);
        Assert.False(second.IsAdministratorByConfigurationFile);
        Assert.Equal(team.Id, second.PrimaryTeamId);
        Assert.Equal((first.UserId, "ANN"), (renamed.UserId, renamed.Username));
        // The first join also records that the initial user setup is done.
        Assert.True(_server.AppSettings.GetValueOrDefault(SetupSettings.InitialUsersSetupDoneSetting, false));
    }

    [Fact]
    public async Task ConcurrentJoinsOfOneUserCreateOneRecord()
    {
        // Five parallel joins of the same name must still leave a single user record.
        await Task.WhenAll(Enumerable.Range(0, 5).Select(_ => JoinAsync("Ann")));

        Assert.Single(await _database.GetAllUsersAsync(CancellationToken.None));
    }

    [Fact]
    public async Task UnknownUsersOfTheServersOwnSignInAreNotCreated()
    {
        // A user of the server's own sign-in type is not created on join; an unknown one throws
        // UserNotFoundException.
        await Assert.ThrowsAsync<UserNotFoundException>(() => _users.GetOrCreateUserAsync(new ManicTimeUser("ghost"), CancellationToken.None));
    }

    [Fact]
    public async Task DeleteMarksTheUserAndRemovesItsWorkTimesTimelinesAndReferences()
    {
        var user = await JoinAsync("Ann");
        var other = await JoinAsync("Bob");
        using (var updater = await _server.AppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None))
        {
            // Both users get custom work times, so the test can show that only the deleted user's
            // entry goes.
            updater.SetWorkTimeCustomWorkTime([new CustomWorkTimeSettings { UserId = user.UserId }, new CustomWorkTimeSettings { UserId = other.UserId }]);
            await updater.CommitAsync(CancellationToken.None);
        }
        var store = _server.Get<SqliteStore>();
        // $0 is the owner user id and $1 the timestamp.
        await store.ExecuteAsync("INSERT INTO timelines VALUES('t1', $0, 'Tags', $1)", user.UserId, SqliteStore.Now());
        await _server.Get<TeamDatabase>().SaveAsync(new Team { Name = "T", Members = [new(user.UserId, null)] }, CancellationToken.None);

        await _users.DeleteAsync(user.UserId, CancellationToken.None);
        // Deleting an already deleted user does not throw.
        await _users.DeleteAsync(user.UserId, CancellationToken.None);

        // The record stays and is marked Deleted.
        Assert.True((await ReadAsync(user.UserId)).Deleted);
        using var reader = await _server.AppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
        Assert.Equal([other.UserId], reader.GetWorkTimeCustomWorkTime().Select(w => w.UserId));
        Assert.Empty(await _server.Get<Oblatix.ManicTime.Shared.Timelines.ITimelineService>().GetTimelinesAsync(CancellationToken.None));
        // The team itself remains, but the deleted user's membership is gone.
        Assert.Empty((await _server.Get<TeamDatabase>().GetAllTeamsAsync(CancellationToken.None)).Single().Members);
    }

    [Fact]
    public async Task RemoveAllDeletedUserReferencesClearsOnlyDeletedUsers()
    {
        // Saved as already deleted, so only its references are left to clear.
        var deleted = await SaveManicTimeUserAsync("gone", u => u.Delete());
        var active = await SaveManicTimeUserAsync("here");
        await _server.Get<TeamDatabase>().SaveAsync(new Team { Name = "T", Members = [new(deleted.UserId, null), new(active.UserId, "pc")] }, CancellationToken.None);

        await _users.RemoveAllDeletedUserReferencesAsync(CancellationToken.None);

        // Only the active member is left, and its device membership is kept.
        Assert.Equal([active.UserId], (await _server.Get<TeamDatabase>().GetAllTeamsAsync(CancellationToken.None)).Single().Members.Select(m => m.UserId));
    }

    [Fact]
    public async Task PasswordResetsNeedTheirSecretAndExpireAfterADay()
    {
        var user = await SaveManicTimeUserAsync("ann");
        // Bob's reset is dated two days ago, so it is already expired.
        var stale = await SaveManicTimeUserAsync("bob", u => u.ForgetPassword(TripleDesCipher.Encrypt("old"), DateTime.UtcNow.AddDays(-2)));
        var reset = new ManicTimeUser("ann") { PasswordResetSecret = "s3cret", PasswordResetDate = DateTime.UtcNow, Password = "pw", Token = "t", CookieSecret = "c" };

        // A request without a reset secret throws ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => _users.ForgetPasswordAsync(new ManicTimeUser("ann")));
        var forgotten = await _users.ForgetPasswordAsync(reset);
        // The secret is stored encrypted and decrypts back to the value sent.
        Assert.Equal("s3cret", TripleDesCipher.Decrypt(forgotten!.PasswordResetSecret!));
        // A wrong secret gives null.
        Assert.Null(await _users.ResetPasswordAsync(new ManicTimeUser("ann") { PasswordResetSecret = "wrong", Password = "pw", Token = "t", CookieSecret = "c" }));

        await _users.RemoveAllExpiredPasswordResetsAsync();
        // Bob's expired reset is cleared, while Ann's reset from today survives.
        Assert.Null((await ReadAsync(stale.UserId)).PasswordResetSecret);
        var done = await _users.ResetPasswordAsync(reset);
        Assert.Null(done.PasswordResetSecret);
        // The reset clears the secret, stores the token encrypted and stores a hash in place of
        // the plain password.
        Assert.Equal("t", TripleDesCipher.Decrypt(done.Token!));
        Assert.NotEqual("pw", done.PasswordHash);

        var hard = await _users.ResetPasswordHardAsync(reset, CancellationToken.None);
        // The hard reset hashes the same password again and gets a different hash.
        Assert.NotEqual(done.PasswordHash, hard!.PasswordHash);
        // A hard reset without the secret and password fields throws ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => _users.ResetPasswordHardAsync(new ManicTimeUser("ann"), CancellationToken.None));
        Assert.Equal(user.UserId, hard.UserId);
    }

    [Fact]
    public async Task LockKeepsTheSecretEncryptedAndUnlockNeedsIt()
    {
        var user = await SaveManicTimeUserAsync("ann");
        // Builds a request carrying the lock secret along with the password, token and cookie
        // secret fields.
        ManicTimeUser Request(string secret) => new("ann") { LockSecret = secret, Password = "pw", Token = "t", CookieSecret = "c" };

        // Locking without a secret throws ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => _users.LockUserAsync(new ManicTimeUser("ann"), CancellationToken.None));
        var locked = await _users.LockUserAsync(Request("lock"), CancellationToken.None);
        Assert.NotEqual("lock", locked!.LockSecret);
        // The lock secret is stored encrypted and decrypts back to the value sent.
        Assert.Equal("lock", TripleDesCipher.Decrypt(locked.LockSecret!));
        // An unknown user gives null instead of an exception.
        Assert.Null(await _users.LockUserAsync(new ManicTimeUser("nobody") { LockSecret = "x" }, CancellationToken.None));

        Assert.Null(await _users.UnlockUserAsync(Request("wrong"), CancellationToken.None));
        var unlocked = await _users.UnlockUserAsync(Request("lock"), CancellationToken.None);
        // Unlocking needs the same secret, clears it and leaves the user with a password hash.
        Assert.Null(unlocked!.LockSecret);
        Assert.NotNull((await ReadAsync(user.UserId)).PasswordHash);
    }

    [Fact]
    public async Task MailErrorIsOnlySetOnLockedManicTimeUsers()
    {
        var locked = await SaveManicTimeUserAsync("ann", u => u.Lock("x"));
        var active = await SaveManicTimeUserAsync("bob");
        var windows = await _database.SaveAsync(ServerUser.CreateNew("Windows", "S-1-5-21-1", "DOMAIN\\carl", "Carl", null).Lock("x"), CancellationToken.None);

        // A mail error is recorded only for a locked user of the server's own sign-in type.
        await _users.SetMailErrorAsync(locked.UserId, "bounced", CancellationToken.None);

        Assert.Equal("bounced", (await ReadAsync(locked.UserId)).MailError);
        // An unlocked user throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _users.SetMailErrorAsync(active.UserId, "x", CancellationToken.None));
        // A locked Windows user also throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _users.SetMailErrorAsync(windows.UserId, "x", CancellationToken.None));
        // An unknown user id throws ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => _users.SetMailErrorAsync(999, "x", CancellationToken.None));
    }

    [Fact]
    public async Task SetPrimaryTeamStoresTheTeam()
    {
        var user = await SaveManicTimeUserAsync("ann");
        var team = await _server.Get<TeamDatabase>().SaveAsync(new Team { Name = "T" }, CancellationToken.None);

        Assert.Equal(team.Id, (await _users.SetPrimaryTeamAsync(user.UserId, team.Id, CancellationToken.None))!.PrimaryTeamId);
        // Passing null clears the primary team.
        Assert.Null((await _users.SetPrimaryTeamAsync(user.UserId, null, CancellationToken.None))!.PrimaryTeamId);
        // An unknown user id gives null.
        Assert.Null(await _users.SetPrimaryTeamAsync(999, team.Id, CancellationToken.None));
    }

    [Fact]
    public async Task DuplicateWindowsUsernamesAreRenamedWithOldSuffixes()
    {
        foreach (var sid in new[] { "S-1-5-21-1", "S-1-5-21-2", "S-1-5-21-3" })
        {
            await _database.SaveAsync(ServerUser.CreateNew("Windows", sid, "DOMAIN\\ann", "Ann", null), CancellationToken.None);
        }

        // All three Windows users share the username "DOMAIN\\ann".
        await _users.RenameDuplicateUsernames();

        // Ordered by UserId, the first keeps its name, the second gets "_old" and the third
        // "_old1".
        Assert.Equal(["DOMAIN\\ann", "DOMAIN\\ann_old", "DOMAIN\\ann_old1"],
            (await _database.GetAllUsersAsync(CancellationToken.None)).OrderBy(u => u.UserId).Select(u => u.Username));
    }

    [Fact]
    public async Task AllowedOperationsFollowTheUserAndTheCurrentUser()
    {
        var admin = await JoinAsync("admin");
        var locked = await SaveManicTimeUserAsync("ann", u => u.Lock("x").Archive());

        // Looking at their own account, an administrator may only edit it and reset its password.
        var own = await _users.GetAllowedOperationsAsync(admin, admin.UserId);
        var all = await _users.GetUserOperationsOfExistingUsersAsync([admin, locked], admin.UserId);

        Assert.Equal([ServerUserOperation.Edit, ServerUserOperation.ResetPassword], own.Order());
        // A locked, archived user that is not the current user may also be deleted and unlocked.
        Assert.Equal([ServerUserOperation.Edit, ServerUserOperation.Delete, ServerUserOperation.Unlock, ServerUserOperation.ResetPassword],
            all![locked.UserId].Order());
    }

    [Fact]
    public async Task VisibleUsersDependOnOperationTeamsAndMultitenancy()
    {
        var admin = await JoinAsync("admin");
        var ann = await SaveManicTimeUserAsync("ann");
        var bob = await SaveManicTimeUserAsync("bob");
        await SaveManicTimeUserAsync("carl");
        await _server.Get<TeamDatabase>().SaveAsync(new Team { Name = "T", Members = [new(ann.UserId, null), new(bob.UserId, null)] }, CancellationToken.None);

        async Task<int[]> VisibleAsync(ServerUser user, AuthorizationToken token, int[]? ids = null)
        {
            await using var scope = _server.Get<ILifetimeScope>().BeginLifetimeScope();
            scope.Resolve<IUserAccessor>().User = user;
            scope.Resolve<IAuthorizationTokenAccessor>().Token = token;
            return (await scope.Resolve<VisibleUsersChecker>().GetUsersVisibleToCurrentUserAsync(ids)).Select(u => u.UserId).Order().ToArray();
        }

        // The admin with an All token sees all four users.
        Assert.Equal(4, (await VisibleAsync(admin, AuthorizationToken.All)).Length);
        // Ann with a None token sees only the users of her team: herself and Bob, but not Carl or
        // the admin.
        Assert.Equal([ann.UserId, bob.UserId], await VisibleAsync(ann, AuthorizationToken.None));
        // An empty id list gives no users, unlike a null one.
        Assert.Empty(await VisibleAsync(ann, AuthorizationToken.None, []));
        await _server.AppSettings.SetAsync("Multitenancy", new { Enabled = true }, CancellationToken.None);
        // Once multitenancy is enabled, even the admin with an All token sees only themself.
        Assert.Equal([admin.UserId], await VisibleAsync(admin, AuthorizationToken.All));
    }
}
