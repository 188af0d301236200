using System.Collections.Concurrent;

using Oblatix.ManicTime.Shared.Log;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.GetOrCreateUserAsync");
        // Locks per user type and key so that concurrent first requests for the same user cannot
        // both miss the lookup and create duplicates.
        using var lockResult = await _getOrCreateUserLock.LockAsync(UserTypeAndKey.Format(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false);
        var query = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
        var      users    = await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false);
        ServerUser? serverUser = users.SingleOrDefault();

        if (serverUser == null)
        {
            // Exact type match, so subclasses are not caught here; these users are never
            // auto-created.
            if (userSource.GetType() == typeof(ManicTimeUser))
            {
                throw new UserNotFoundException();
            }

            using var _2 = Profiler.Task("CreateUser");

            // Details may be null, which leaves the name empty and the email null.
            var userDetails = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);
            serverUser = ServerUser.CreateNew(
                userSource.UserType,
                userSource.UserKey,
                userSource.Username ?? "",
                userDetails?.Name ?? "",
                userDetails?.Email
            );

            // Checked before saving, so the new user is not yet counted: with a maximum of 5 and 5
            // active users, the new user is stored archived.
            var wasUserCountBelowLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
            if (!wasUserCountBelowLimit)
            {
                serverUser = serverUser.Archive();
            }

            serverUser = await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);

            // False marks a newly created user.
            return new GetOrCreateUserResult(serverUser, false);
        }
        else
        {
            // check if username has changed
            if (serverUser.Username != (userSource.Username ?? ""))
            {
                serverUser = await _userDatabase
                    .SaveAsync(serverUser.Update(
                            userSource.Username ?? "",
                            serverUser.Name,
                            serverUser.UserKey), cancellationToken)
                    .ConfigureAwait(false);
            }

            return new GetOrCreateUserResult(serverUser, true);
        }
    }

    public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.GetOrCreateUsersAsync");

        var serverUsers = new List<ServerUser>();
        // Processed one at a time; the first failure aborts the whole batch.
        foreach (var userSource in userSources)
        {
            var result = await GetOrCreateUserAsync(userSource, cancellationToken).ConfigureAwait(false);
            serverUsers.Add(result.ServerUser);
        }

        return serverUsers.ToArray();
    }

    public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken)
    {
        var licenseStatusLicensesMaximum = _licenseReader.TryReadLastKnownLicenseOptionsMessage()?.Options.UserMaximum;
        // Archived users are excluded from the count. Without a readable licence the limit is 1,
        // so only the first active user fits.
        return (await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken).ConfigureAwait(false)).Length < (licenseStatusLicensesMaximum ?? 1);
    }
}
