/*
 * Resolves a batch of user sources to server users one at a time, and reports whether the number
 * of non-archived users is still below the licensed maximum.
 */
using System.Collections.Concurrent;

using Oblatix.ManicTime.Shared.Log;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.GetOrCreateUsersAsync");

        var serverUsers = new List<ServerUser>();
        foreach (var userSource in userSources)
        {
            // Sources are awaited one after another, so the returned array keeps the input order.
            var result = await GetOrCreateUserAsync(userSource, cancellationToken).ConfigureAwait(false);
            serverUsers.Add(result.User);
        }

        return serverUsers.ToArray();
    }

    public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken)
    {
        var licenseStatusLicensesMaximum = _licenseReader.TryReadLastKnownLicenseOptionsMessage()?.Options.UserMaximum;
        // Without a last known license message or user maximum, the limit falls back to 1, so only
        // zero users counts as below it. With a maximum of 5, five active users return false.
        return (await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken).ConfigureAwait(false)).Length < (licenseStatusLicensesMaximum ?? 1);
    }
}
