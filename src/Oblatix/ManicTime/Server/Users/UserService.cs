/*
 * Manages server user records: it purges what deleted users still reference, refreshes names and
 * emails of directory-backed users, and on Windows merges duplicate records that share one SID.
 * Its main path, GetOrCreateUserAsync, finds or creates the user for a sign-in source under a
 * per-key lock. It handles renamed usernames, revives deleted SID records, resolves unique-index
 * conflicts and archives users who are over the license limit. It runs a one-time first-run setup
 * and then applies default team assignment and administrator promotion. The global app settings
 * flags it reads and writes make those one-time steps run only once.
 */
namespace Oblatix.ManicTime.Server.Users;

using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using System.Security.Principal;
using Categories;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Routing;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Setup;
using Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Administration.IntranetLookup.Shared;
using Oblatix.ManicTime.Server.UiLoginLogging;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Log;
using Microsoft.AspNetCore.Hosting;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Shared.Settings;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Oblatix.ManicTime.Shared.Multitenancy.Users;
using System.Security.Claims;
using Newtonsoft.Json;

public partial class UserService(
    IUserDatabase userDatabase,
    ServerRoleDatabase serverRoleDatabase,
    TeamDatabase teamDatabase,
    LeaveService leaveService,
    LeaveTypeDatabase leaveTypeDatabase,
    IWindowsUserFinder windowsUserFinder,
    ITimelineService timelineService,
    PasswordHasher passwordHasher,
    ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
    GlobalAppSettings globalAppSettings,
    ILogger<UserService> logger,
    TokenGenerator tokenGenerator,
    IUserContextScopeFactory userContextScopeFactory,
    IMultitenancySettings multitenancySettings,
    NotificationService notificationService,
    IServiceProvider serviceProvider,
    TagCombinationListDatabase tagCombinationListDatabase,
    AnnualLeaveDatabase annualLeaveDatabase,
    AssignmentUpdaterFactory assignmentUpdaterFactory,
    TimeProvider timeProvider) : IUserService
{
    public bool CanEditUsers => true;
    /// <summary>
    /// The lock keyed by user type and key that GetOrCreateUserAsync takes.
    /// </summary>
    private readonly AsyncLockWithKey _getOrCreateUserLock = new(true);
    private readonly LicenseService _licenseReader = serviceProvider.GetRequiredService<LicenseService>();
    private readonly IUserDatabase _userDatabase = userDatabase;
    private readonly GlobalAppSettings _globalAppSettings = globalAppSettings;
    private readonly ITimelineService _timelineService = timelineService;
    private readonly PasswordHasher _passwordHasher = passwordHasher;
    private readonly IWindowsUserFinder _windowsUserFinder = windowsUserFinder;
    private readonly TimeProvider _timeProvider = timeProvider;

    /// <summary>
    /// Pages through deleted user ids 100 at a time with an offset of pageNumber * pageSize. A
    /// short page ends the loop, as does cancellation. With 250 deleted ids it reads pages of 100,
    /// 100 and 50 and stops after the third; with exactly 200 it makes a third read that comes back
    /// empty.
    /// </summary>
    public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
    {
        // The logger is disposed when the method returns, so it times the whole paging run.
        using var _ = PerformanceLogger.DebugLog($"{nameof(UserService)}.{nameof(RemoveAllDeletedUserReferencesAsync)}");
        const int pageSize = 100;
        var pageNumber = 0;
        List<int> deletedUserIds;
        do
        {
            deletedUserIds = await userDatabase
                .ReadDeletedUserIdsPageAsync(pageSize, pageNumber * pageSize, cancellationToken)
                .ConfigureAwait(false);
            foreach (var deletedUserId in deletedUserIds)
            {
                await userDatabase
                    .RemoveAllReferencesToUserAsync(deletedUserId, cancellationToken)
                    .ConfigureAwait(false);
            }

            ++pageNumber;
        } while (deletedUserIds.Count == pageSize &&
                 !cancellationToken.IsCancellationRequested);
    }

    /// <summary>
    /// Only directory-backed users whose Username parses as a SID are looked up. Each user is saved
    /// on its own, and only when the directory returned a non-null name or email that differs from
    /// the stored one.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public async Task UpdateUserDetailsFromActiveDirectoryAsync(
        IEnumerable<ServerUser> users,
        CancellationToken cancellationToken)
    {
        foreach (var user in users)
        {
            if (!user.IsAdUser)
            {
                continue;
            }

            SecurityIdentifier sid;
            try
            {
                // The string constructor throws ArgumentException for a string that is not in SID
                // form, so such a user is skipped rather than failing the whole batch.
                sid = new(user.Username);
            }
            catch (ArgumentException)
            {
                continue;
            }

            var adUser = await windowsUserFinder
                .GetUserDetailsAsync(sid.Value, cancellationToken)
                .ConfigureAwait(false);
            if (adUser is null)
            {
                continue;
            }

            var newName = adUser.Name;
            var newEmail = adUser.Email;
            // A null value from the directory never clears a stored value; it only counts as "no
            // change".
            var nameChanged = newName is not null && newName != user.DisplayName;
            var emailChanged = newEmail is not null && newEmail != user.Email;

            if (!nameChanged && !emailChanged)
            {
                continue;
            }

            if (nameChanged)
            {
                user.DisplayName = newName;
            }

            if (emailChanged)
            {
                user.Email = newEmail;
            }

            await userDatabase
                .SaveAsync(user, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Works in three passes, each reading uncached users. First, deleted records that share a SID
    /// with other records are handed to the database cleanup along with the first active record's
    /// id. Next, display names of active directory users are refreshed, with a suffix when one
    /// username has several records. Last, a fresh record is created for each deleted SID that has
    /// no active record left.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
    {
        var users = await userDatabase
            .ReadUncachedUsersAsync(cancellationToken)
            .ConfigureAwait(false);
        var adUsers = users.Where(u => u.IsAdUser).ToList();

        // Resolve SIDs and group by SID to find stale duplicate records
        var usersWithSid = new List<(ServerUser User, string Sid)>();
        foreach (var user in adUsers)
        {
            try
            {
                // Grouping uses the parsed sid.Value with a case-insensitive comparer, so
                // usernames that differ only in letter case fall into one group.
                var sid = new SecurityIdentifier(user.Username);
                usersWithSid.Add((user, sid.Value));
            }
            catch (ArgumentException)
            {
                // Not a valid SID, skip
            }
        }

        var duplicateGroups = usersWithSid
            .GroupBy(u => u.Sid, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1);

        foreach (var group in duplicateGroups)
        {
            var staleUsers = group.Where(u => u.User.Deleted).ToList();
            var activeUsers = group.Where(u => !u.User.Deleted).ToList();

            foreach (var (staleUser, _) in staleUsers)
            {
                // If every record in a group is deleted there is no record to point the references
                // to, and the stale records are left for the recreate pass below.
                if (activeUsers.Count > 0)
                {
                    await userDatabase
                        .RemoveAllReferencesToUserWithoutDeletingAppSettingsAsync(staleUser.UserId, activeUsers[0].User.UserId, cancellationToken)
                        .ConfigureAwait(false);
                }
            }
        }

        // Re-fetch after cleanup
        users = await userDatabase
            .ReadUncachedUsersAsync(cancellationToken)
            .ConfigureAwait(false);
        adUsers = users
            .Where(u => u.IsAdUser)
            .Where(u => !u.Deleted)
            .ToList();

        // Update display names
        var usernameGroups = adUsers.GroupBy(u => u.Username);
        // A set, so each changed user is saved once.
        var updatedUsers = new HashSet<ServerUser>();
        foreach (var group in usernameGroups)
        {
            SecurityIdentifier sid;
            try
            {
                sid = new(group.Key);
            }
            catch (ArgumentException) { continue; }

            var adUser = await windowsUserFinder
                .GetUserDetailsAsync(sid.Value, cancellationToken)
                .ConfigureAwait(false);

            // If the directory has no entry, the SID string itself becomes the display name.
            var adName = adUser?.Name ?? group.Key;
            var isDuplicateName = group.Count() > 1;

            foreach (var user in group)
            {
                // When two active records share a username, each gets the username appended. A
                // directory name "Ann" becomes "Ann (S-1-5-21-...)" on both records.
                var desiredName = isDuplicateName
                    ? $"{adName} ({user.Username})"
                    : adName;

                if (user.DisplayName != desiredName)
                {
                    user.DisplayName = desiredName;
                    updatedUsers.Add(user);
                }
            }
        }

        // Save individually with retries
        foreach (var user in updatedUsers)
        {
            // Three attempts per user. The filter lets only the first two failures wait 2 seconds
            // and retry; a third failure escapes the filter, ends the method and leaves the
            // remaining users unsaved. The delay also honours cancellation.
            for (var attempt = 0; attempt < 3; ++attempt)
            {
                try
                {
                    await userDatabase
                        .SaveAsync(user, cancellationToken)
                        .ConfigureAwait(false);
                    break;
                }
                catch (Exception) when (attempt < 2)
                {
                    await Task.Delay(2000, cancellationToken)
                        .ConfigureAwait(false);
                }
            }
        }

        // Recreate fresh records for deleted users that have no active record.
        var freshUsers = await userDatabase
            .ReadUncachedUsersAsync(cancellationToken)
            .ConfigureAwait(false);
        var deletedAdUsers = freshUsers
            .Where(u => u.IsAdUser && u.Deleted)
            .ToList();
        var activeAdUsers = freshUsers
            .Where(u => u.IsAdUser && !u.Deleted)
            .ToList();

        foreach (var deletedUser in deletedAdUsers)
        {
            SecurityIdentifier sid;
            try
            {
                sid = new(deletedUser.Username);
            }
            catch (ArgumentException) { continue; }

            // Only recreate if there are no active records for this SID
            var sidStr = sid.Value;
            // Compares parsed SID values, so an active record whose username differs only in
            // letter case still counts as a match.
            var hasActive = activeAdUsers.Any(u =>
            {
                try { return new SecurityIdentifier(u.Username).Value == sidStr; }
                catch (ArgumentException) { return false; }
            });

            if (hasActive)
            {
                continue;
            }

            var adUser = await windowsUserFinder
                .GetUserDetailsAsync(sid.Value, cancellationToken)
                .ConfigureAwait(false);
            if (adUser is null)
            {
                continue;
            }

            var newName = adUser.Name;
            // Checks the name against every non-deleted user, not only directory users. On a clash
            // the username is appended.
            if (freshUsers.Any(u =>
                    u.DisplayName == newName &&
                    (!u.Deleted)))
            {
                newName = $"{newName} ({deletedUser.Username})";
            }

            // The deleted record is left in place and a new one is added. Email falls back from
            // the directory value to the deleted record's email, then to a fixed placeholder.
            await userDatabase
                .CreateAsync(new UserSourceDto
                {
                    Username = deletedUser.Username,
                    Name = newName,
                    Email = adUser.Email ?? deletedUser.Email ?? "automatic@data.storage",
                    IsAutomaticLogon = deletedUser.IsAutomaticLogon,
                    IsAdUser = true,
                }, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Runs entirely inside the lock for this source's type and key. It resolves or creates the
    /// user, archives it if the license limit is reached, runs first-run setup once, then applies
    /// team settings and possibly makes the user an administrator. The result's assignment flag
    /// tells the caller whether joined-user assignment still applies.
    /// </summary>
    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(
        IUserSource userSource,
        CancellationToken cancellationToken)
    {
        // Concurrent sign-ins for the same source wait here, so they cannot both create a record.
        // The lock is held until lockResult is disposed at method exit, which covers setup as
        // well.
        using var lockResult = await _getOrCreateUserLock.LockAsync(UserTypeAndKey.Format(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false);
        var defaultTeamStep = await globalAppSettings.GetAsync(
                SetupSettings.AssignJoinedUsersToDefaultTeamSetting,
                cancellationToken)
            .ConfigureAwait(false);
        var makeAdminStep = await globalAppSettings.GetAsync(
                SetupSettings.MakeJoinedUsersAdminSetting,
                cancellationToken)
            .ConfigureAwait(false);

        var user = await userDatabase
            .TryGetUserAsync(userSource, cancellationToken)
            .ConfigureAwait(false);

        // check if username has changed
        if (user is not null && user.Username != (userSource.Username ?? ""))
        {
            user = await userDatabase
                .SaveAsync(user.Update(userSource.Username ?? "", user.DisplayName, user.UserKey), cancellationToken)
                .ConfigureAwait(false);
        }

        // If username is a valid SID and no user found by SID, check for
        // deleted records with a preserved username (unique index works here). SIDs exist on
        // Windows only.
        if (user is null && OperatingSystem.IsWindows())
        {
            string? existingUsername = null;
            try
            {
                // A null username throws ArgumentNullException, which derives from
                // ArgumentException, so it is treated as "not a SID".
                existingUsername = new SecurityIdentifier(userSource.Username).Value;
                var uncached = await userDatabase
                    .ReadUncachedUsersAsync(cancellationToken)
                    .ConfigureAwait(false);
                var usernameMatch = uncached.FirstOrDefault(u =>
                    u.Deleted &&
                    u.Username.Equals(existingUsername, StringComparison.OrdinalIgnoreCase));
                if (usernameMatch is not null)
                {
                    user = usernameMatch;
                    if (usernameMatch.Deleted)
                    {
                        await userDatabase
                            .UpsertFreshUserRecordAsync(usernameMatch, userSource, cancellationToken)
                            .ConfigureAwait(false);
                    }
                }
            }
            catch (ArgumentException)
            {
                // Not a SID, skip
            }
        }

        // Exact type match: a source of this type must already exist and is never created here.
        if (user is null && userSource.GetType() == typeof(ManicTimeUser))
        {
            throw new UserNotFoundException();
        }

        // Checked before creating, so the new user is not yet counted: with a maximum of 5 and 5
        // active users, the new user is stored archived.
        var archiveNewUser = user is null && !await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            // Creates only when none of the lookups above found a record.
            user ??= await userDatabase
                .GetOrCreateAsync(userSource, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (
            ex.Message.Contains("UQ_Users_Username") ||
            ex.Message.Contains("UQ_Users_UserSourceGuid") ||
            ex.Message.Contains("UQ_Users_UserSourceUsername"))
        {
            // Unique index violation — find the existing record that conflicts
            var uncached = await userDatabase
                .ReadUncachedUsersAsync(cancellationToken)
                .ConfigureAwait(false);
            // Finds the clashing record by case-insensitive username or by source guid. A deleted
            // match is refreshed first, and either way GetOrCreateAsync is tried once more; a
            // second failure propagates.
            var conflicting = uncached.FirstOrDefault(u =>
                string.Equals(u.Username, userSource.Username, StringComparison.OrdinalIgnoreCase) ||
                u.UserSourceGuid == userSource.UserSourceGuid);

            if (conflicting is not null)
            {
                if (conflicting.Deleted)
                {
                    await userDatabase
                        .UpsertFreshUserRecordAsync(conflicting, userSource, cancellationToken)
                        .ConfigureAwait(false);
                }
                user = await userDatabase
                    .GetOrCreateAsync(userSource, cancellationToken)
                    .ConfigureAwait(false);
            }
            else
            {
                // No matching record explains the violation, so the original exception is rethrown
                // with its stack trace.
                throw;
            }
        }

        // Uses the flag computed before creation. A user created through the conflict path is
        // archived too when the limit was reached.
        if (archiveNewUser)
        {
            user = await userDatabase.SaveAsync(user.Archive(), cancellationToken).ConfigureAwait(false);
        }

        bool isFirstUser;

        // The flag is set at the start of the setup branch, before any of the work, so a failure
        // partway through does not make the setup run again.
        if (globalAppSettings.GetValueOrDefault(SetupSettings.InitialUsersSetupDoneSetting, false))
        {
            isFirstUser = false;
        }
        else
        {
            await globalAppSettings.SetAsync(SetupSettings.InitialUsersSetupDoneSetting, true, cancellationToken).ConfigureAwait(false);

            var serverRoleSetting = await globalAppSettings.GetAsync(SetupSettings.AdministratorRoleIdSetting, cancellationToken).ConfigureAwait(false);
            ServerRole adminRole;
            // An empty value means no administrator role is stored yet, so one is picked and its
            // id persisted.
            if (serverRoleSetting.ValueJson == "")
            {
                adminRole = await serverRoleDatabase.GetRandomAdministratorRoleAsync(cancellationToken).ConfigureAwait(false);
                await globalAppSettings.SetAsync(SetupSettings.AdministratorRoleIdSetting, adminRole.Id, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                adminRole = await serverRoleDatabase.GetServerRoleAsync(serverRoleSetting.ValueData, cancellationToken).ConfigureAwait(false);
            }

            var userCount = await userDatabase.GetUserCountAsync(cancellationToken).ConfigureAwait(false);
            var serverRolesByUserIds = await serverRoleDatabase.GetServerRolesByUserIdsAsync(cancellationToken).ConfigureAwait(false);

            // pageCount is userCount / pageSize + 1. With 300 users and a page size of 300 it
            // makes two passes, the second over an empty page; with 0 users it makes one.
            var pageSize = multitenancySettings.Enabled ? 10000 : 300;
            var pageCount = userCount / pageSize + 1;
            for (var i = 0; i < pageCount; ++i)
            {
                var users = await userDatabase.GetUserPageAsync(pageSize, i * pageSize, cancellationToken).ConfigureAwait(false);
                foreach (var dbUser in users)
                {
                    // Server roles are attached to each page's users before they are passed on
                    // below.
                    if (serverRolesByUserIds.TryGetValue(dbUser.UserId, out var roles))
                    {
                        dbUser.ServerRoles = new(roles);
                    }
                }

                if (multitenancySettings.Enabled)
                {
                    var adminUsers = users
                        .Where(u => u.IsAdministratorByConfigurationFile)
                        .ToArray();

                    using var _ = PerformanceLogger.DebugLog($"{nameof(UserService)}.{nameof(GetOrCreateUserAsync)}");
                    await screenshotsDiagnosticsService
                        .EnableScreenshotsInboxModeForTenantAdminsAsync(adminUsers, cancellationToken)
                        .ConfigureAwait(false);
                }

                // delete empty reports which possibly created by the ManicTime Updater. Only once during update
                if (!globalAppSettings.GetValueOrDefault(SetupSettings.UpdaterReportsDeletedSetting, false))
                {
                    await DeleteReportsCreatedByManicTimeUpdaterAsync(users, cancellationToken).ConfigureAwait(false);
                }
            }

            await globalAppSettings.SetAsync(SetupSettings.UpdaterReportsDeletedSetting, true, cancellationToken).ConfigureAwait(false);
            // Only an empty count at setup time takes the early return below, which skips team
            // assignment and administrator promotion.
            isFirstUser = userCount == 0;
        }

        if (isFirstUser)
        {
            return new(user, JoinedUserAssignmentResult.AlwaysOk);
        }

        var joinedUserAssignmentResult = JoinedUserAssignmentResult.AlwaysOk;
        // "created" when both LockedAt and InvitationToken are default, otherwise "restored".
        var logMessage = $"User '{user.Username}': {(user.LockedAt == default && user.InvitationToken == default ? "created" : "restored")}";

        TeamSetting? primaryTeamSettings = default;

        if (!string.IsNullOrWhiteSpace(defaultTeamStep.ValueJson)) //if team is configured, add user to team
        {
            primaryTeamSettings = defaultTeamStep.DeserializeValueJson<TeamSetting>();
            var primaryTeam = await teamDatabase
                .GetTeamAsync(primaryTeamSettings.PrimaryTeamId, cancellationToken)
                .ConfigureAwait(false);

            // Secondary teams marked for deletion are dropped before the configured teams are
            // merged in.
            user.SecondaryTeams = user.SecondaryTeams.Where(st => !st.IsMarkedForDeletion).ToArray();

            if (primaryTeamSettings.AssignAdditionalTeam && primaryTeamSettings.AdditionalTeamIds.Length > 0)
            {
                // Only teams the user lacks are fetched. With configured teams [1,2,3] and an
                // existing [2], teams 1 and 3 are added.
                var additionalTeamsIds = primaryTeamSettings.AdditionalTeamIds.Except(user.SecondaryTeams.Select(st => st.Id)).ToArray();
                if (additionalTeamsIds.Length > 0)
                {
                    var secondaryTeams = await teamDatabase
                        .GetTeamsAsync(additionalTeamsIds, cancellationToken)
                        .ConfigureAwait(false);
                    user.SecondaryTeams = user.SecondaryTeams.Concat(secondaryTeams).ToArray();
                }
            }

            if (user.PrimaryTeamId is null)
            {
                user.PrimaryTeamId = primaryTeam.Id;
                await userDatabase
                    .SaveAsync(user, cancellationToken)
                    .ConfigureAwait(false);

                logMessage += $" and added to team {primaryTeam.Name}";
            }
            else
            {
                // Saves the secondary team changes even when the primary team is kept.
                await userDatabase
                    .SaveAsync(user, cancellationToken)
                    .ConfigureAwait(false);

                // Compared by team name. A different existing primary team downgrades the result
                // only when the setting does not lock the user's team.
                if ((await teamDatabase.GetTeamAsync(user.PrimaryTeamId.Value, cancellationToken).ConfigureAwait(false)).Name != primaryTeam.Name &&
                    !primaryTeamSettings.LockUserTeam)
                {
                    joinedUserAssignmentResult = JoinedUserAssignmentResult.OnlyIfConfigured;
                }
            }
        }

        // Promotion happens only while no administrator exists. A setup choice to promote joined
        // users wins; otherwise only the first unlocked user after setup is promoted, and the
        // shared flag stops later promotions.
        var anyAdministratorExists = await userDatabase
            .AnyAdministratorExistsAsync(cancellationToken)
            .ConfigureAwait(false);

        if (anyAdministratorExists)
        {
            logger.LogInformation(logMessage);

            return new(user, joinedUserAssignmentResult);
        }

        // Exact string match on the stored JSON text.
        if (makeAdminStep.ValueJson == "True")
        {
            await screenshotsDiagnosticsService
                .EnableScreenshotsInboxModeForTenantAdminsAsync([user], cancellationToken)
                .ConfigureAwait(false);

            await globalAppSettings
                .SetAsync(SetupSettings.IsAnyAdministratorPromotedFromSetup, true, cancellationToken)
                .ConfigureAwait(false);

            user.IsAdministratorByConfigurationFile = true;
            logMessage += " as Administrator";
            await userDatabase
                .SaveAsync(user, cancellationToken)
                .ConfigureAwait(false);

            logger.LogInformation(logMessage);

            return new(user, joinedUserAssignmentResult);
        }

        // An earlier promotion happened, so none is made again even though no administrator exists
        // now.
        if (globalAppSettings.GetValueOrDefault(SetupSettings.IsAnyAdministratorPromotedFromSetup, false))
        {
            logger.LogInformation(logMessage);

            return new(user, joinedUserAssignmentResult);
        }

        // A locked user is never promoted. The flag is set before the save, so a failed save still
        // blocks later automatic promotion.
        if (user.LockedAt == default)
        {
            await globalAppSettings
                .SetAsync(SetupSettings.IsAnyAdministratorPromotedFromSetup, true, cancellationToken)
                .ConfigureAwait(false);

            await screenshotsDiagnosticsService
                .EnableScreenshotsInboxModeForTenantAdminsAsync([user], cancellationToken)
                .ConfigureAwait(false);

            user.IsAdministratorByConfigurationFile = true;
            logMessage += " as Administrator";
            await userDatabase
                .SaveAsync(user, cancellationToken)
                .ConfigureAwait(false);
        }

        logger.LogInformation(logMessage);

        return new(user, joinedUserAssignmentResult);
    }

    /// <summary>
    /// Goes straight to the database: no lock, license check, setup or team handling.
    /// </summary>
    public async Task<ServerUser> CreateUserAsync(
        IUserSource manicTimeUser,
        CancellationToken cancellationToken)
    {
        return (await userDatabase.GetOrCreateAsync(manicTimeUser, cancellationToken).ConfigureAwait(false))!;
    }

    /// <summary>
    /// Deletes the empty reports that the updater created for these users.
    /// </summary>
    private async Task DeleteReportsCreatedByManicTimeUpdaterAsync(ServerUser[] users, CancellationToken cancellationToken)
    {
        await serviceProvider.GetRequiredService<SqliteStore>()
            .ExecuteAsync("DELETE FROM reports WHERE created_by = $0 AND content = '' AND user_id IN (SELECT value FROM json_each($1))",
                "Updater", JsonConvert.SerializeObject(users.Select(u => u.UserId)))
            .ConfigureAwait(false);
    }
}
