/*
 * Handles four user updates: a hard password reset, unlocking a locked account with its lock
 * secret, recording a mail error and setting a primary team. Each method opens a profiling scope,
 * loads the matching user from _userDatabase, applies one change through a method on the loaded
 * user whose return value replaces the local, and then saves it. Passwords are hashed with
 * _passwordHasher, while tokens and cookie secrets are encrypted with TripleDesCipher before they
 * reach the user. The reset, unlock and team methods return the saved user, or null when no user
 * matches; the mail error method throws instead.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task<ServerUser?> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(UserService) + "." + nameof(ResetPasswordHardAsync)))
            {
                // All three secrets are required; a null or empty one throws before any database
                // read, so a reset never stores a partial set.
                if (string.IsNullOrEmpty(manicTimeUser.Password) || String.IsNullOrEmpty(manicTimeUser.Token) || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
                    throw new ArgumentException("ResetPasswordHard arguments are missing.");

                var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
                // SingleOrDefault yields null for no match and throws if the type-and-key query
                // matches more than one user.
                var user = users.SingleOrDefault();

                if (user == null)
                    return null;

                // The raw password is hashed and the token and cookie secret encrypted, so no
                // plain value is handed to ResetPasswordHard or saved.
                var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
                var token = TripleDesCipher.Encrypt(manicTimeUser.Token);
                var cookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);

                user = user.ResetPasswordHard(passwordHash, token, cookieSecret);
                return await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task<ServerUser?> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(UserService) + "." + nameof(UnlockUserAsync)))
            {
                // The cast throws InvalidCastException when the source is not a ManicTimeUser.
                var manicTimeUser = (ManicTimeUser)user;

                if (string.IsNullOrEmpty(manicTimeUser.LockSecret) || String.IsNullOrEmpty(manicTimeUser.Password) || string.IsNullOrEmpty(manicTimeUser.Token) || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
                    throw new ArgumentException("UnlockUser arguments are missing.");

                var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
                var userToUnlock = users.SingleOrDefault();

                // A user without a stored lock secret cannot be unlocked and gets null, the same
                // as a missing user.
                if (userToUnlock is null || userToUnlock.LockSecret is null)
                    return null;

                var storedLockSecret = TripleDesCipher.Decrypt(userToUnlock.LockSecret);
                // The stored secret is decrypted and compared as UTF-8 bytes with FixedTimeEquals,
                // whose running time does not depend on where the bytes differ; different lengths
                // or a failed decrypt yield null and nothing is saved.
                if (storedLockSecret is null || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(storedLockSecret), Encoding.UTF8.GetBytes(manicTimeUser.LockSecret)))
                    return null;

                var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);

                string? token = null;
                if (manicTimeUser.Token != null)
                    token = TripleDesCipher.Encrypt(manicTimeUser.Token);

                string? cookieSecret = null;
                if (manicTimeUser.CookieSecret != null)
                    cookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);

                var unlockedUser = userToUnlock.Unlock(passwordHash, token, cookieSecret);
                return await _userDatabase.SaveAsync(unlockedUser, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task SetMailErrorAsync(int userId, string? mailError, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(UserService) + "." + nameof(SetMailErrorAsync)))
            {
                var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(new[] { userId }), cancellationToken).ConfigureAwait(false);
                var user = users.SingleOrDefault();
                if (user == null)
                    throw new ArgumentException($"User with id {userId} could not be found.");

                // Mail errors are only recorded for ManicTime users that have a lock secret; other
                // users throw instead of being saved.
                if (user.UserType != "ManicTime")
                    throw new InvalidOperationException("Invalid user type");
                if (string.IsNullOrEmpty(user.LockSecret))
                    throw new InvalidOperationException("Invalid user active status.");

                user = user.SetMailError(mailError);

                await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task<ServerUser?> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(UserService) + "." + nameof(SetPrimaryTeamAsync)))
            {
                var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken)
                    .ConfigureAwait(false);

                var user = users.SingleOrDefault();
                // A missing user returns null; a null primaryTeamId is passed through to
                // SetPrimaryTeamId unchanged.
                if (user == null)
                    return null;

                user = user.SetPrimaryTeamId(primaryTeamId);
                return await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
