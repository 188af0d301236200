/*
 * Handles password-reset requests and user lookups. Every user lookup goes through _userDatabase
 * by user type and key. A reset request first checks the incoming secret and date. It then loads
 * the matching user and skips users that have a lock secret. Otherwise it stores the encrypted
 * secret through the user's ForgetPassword and saves the result. The operations lookup combines
 * the authentication type, the license user-count check and the current user's id into one
 * builder, which it applies to each user.
 */
#nullable enable
using Oblatix.ManicTime.Server.Configuration;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task<ServerUser?> ForgetPasswordAsync(
            ManicTimeUser manicTimeUser,
            CancellationToken cancellationToken = default)
        {
            using var _ = Profiler.Task("UserService.ForgetPasswordAsync");

            // Both the secret and its date must be present. Missing input throws instead of
            // returning null, so callers can tell bad input apart from an unknown user.
            if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || manicTimeUser.PasswordResetDate == null)
            {
                throw new ArgumentException("ForgetPassword arguments are missing.");
            }

            ServerUser? serverUser = (await _userDatabase.GetAsync(
                UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey),
                cancellationToken: cancellationToken).ConfigureAwait(false)).SingleOrDefault();

            // Users with a non-empty LockSecret get the same null result as an unknown user, and
            // no reset token is stored.
            if (serverUser == null ||
                !string.IsNullOrEmpty(serverUser.LockSecret))
            {
                return null;
            }

            // The secret is encrypted before ForgetPassword receives it. The user object it
            // returns is saved, and the caller gets the saved copy.
            ServerUser resetTokenUser = serverUser.ForgetPassword(
                TripleDesCipher.Encrypt(manicTimeUser.PasswordResetSecret),
                manicTimeUser.PasswordResetDate.Value);

            return await _userDatabase.SaveAsync(resetTokenUser, cancellationToken).ConfigureAwait(false);
        }

        public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>?>
            GetUserOperationsOfExistingUsersAsync(
                IEnumerable<ServerUser> users,
                int currentUserId,
                CancellationToken cancellationToken = default)
        {
            string authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
            // The license check runs once for the whole batch, so every user's operations are
            // built from the same limit state.
            bool isUserLimitReached = !await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
            var usersOperationBuilder = new UsersAllowedOperationsBuilder(
                new UserAllowedOperationsBuilder(authenticationType, currentUserId, isUserLimitReached));
            // ToDictionary throws if two users share a UserId.
            return users.ToDictionary(a => a.UserId, usersOperationBuilder.Build);
        }

        public async Task<ServerUser?> GetAsync(
            IUserSource userSource,
            CancellationToken cancellationToken = default)
        {
            using var _ = Profiler.Task("UserService.GetAsync");

            return (await _userDatabase.GetAsync(
                UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey),
                cancellationToken: cancellationToken).ConfigureAwait(false)).SingleOrDefault();
        }
    }
}
