/*
 * Resets a user's password once the supplied reset secret matches the stored one, and renames
 * Windows accounts whose usernames collide regardless of case. The reset loads the user by type
 * and key, compares secrets in fixed time, then hashes the new password and encrypts the token and
 * cookie secret before saving. Renaming keeps one account per username and adds "_old" suffixes to
 * the rest.
 */
using System.Security.Cryptography;
using System.Text;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<ServerUser> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken = new())
    {
        using var _ = Profiler.Task("UserService.ResetPasswordAsync", null);

        // All four values are needed because each one feeds the saved record; an empty value stops
        // the reset before any database access.
        if (
            string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) ||
            string.IsNullOrEmpty(manicTimeUser.Password) ||
            string.IsNullOrEmpty(manicTimeUser.Token) ||
            string.IsNullOrEmpty(manicTimeUser.CookieSecret)
        )
            throw new ArgumentException("ResetPassword arguments are missing.");

        var serverUsers = await _userDatabase
            .GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken)
            .ConfigureAwait(continueOnCapturedContext: false);
        
        // SingleOrDefault throws if the type and key match more than one user, and yields null if
        // none match.
        var serverUser = serverUsers.SingleOrDefault();
        // The stored secret is kept encrypted, so it is decrypted before comparison. A null return
        // means the reset was refused.
        if (serverUser?.PasswordResetSecret == null || !SecretsMatch(TripleDesCipher.Decrypt(serverUser.PasswordResetSecret), manicTimeUser.PasswordResetSecret))
            return null;
        
        var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
        var token = TripleDesCipher.Encrypt(manicTimeUser.Token);
        var cookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);
        var serverUserToSave = serverUser.ResetPassword(passwordHash, token, cookieSecret);
        return await _userDatabase.SaveAsync(serverUserToSave, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
    }

    private static bool SecretsMatch(string expected, string actual)
    {
        if (expected == null || actual == null)
            return expected == actual;
        // FixedTimeEquals returns false when lengths differ, and otherwise takes the same time
        // wherever the bytes differ.
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(actual));
    }

    public async Task RenameDuplicateUsernames(CancellationToken cancellationToken = new())
    {
        using var _ = Profiler.Task("UserService.RenameDuplicateUsernames", null);
        
        var serverUsers = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        // Grouping ignores case, so "Bob" and "bob" fall into one group; only groups with two or
        // more accounts are kept.
        var windowsUsersGrouped = serverUsers
            .Where(a => a.UserType == "Windows")
            .GroupBy(a => a.Username, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(a => a.Key, a => a.ToArray())
            .Where(a => a.Value.Length > 1);

        foreach (var (username, matchingServerUsers) in windowsUsersGrouped)
        {
            var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() != "Windows"
                ? null
                : _windowsUserFinder.Find(username);

            // The account equal to the Windows user found by name is kept. If there is none, the
            // first account in the group is kept.
            var activeUser = windowsUser != null
                ? matchingServerUsers.SingleOrDefault(a => a.Equals(windowsUser)) ?? matchingServerUsers[0]
                : matchingServerUsers[0];

            var i = 0;
            foreach (var user in matchingServerUsers.Where(a => a != activeUser))
            {
                // For three "bob" accounts, the two that are not kept become "bob_old" and
                // "bob_old1". Each account keeps its own casing.
                var newUsername = user.Username + "_old" + (i == 0 ? "" : i.ToString());
                await _userDatabase.SaveAsync(user.Update(newUsername, user.DisplayName, user.UserKey, null), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);

                ApplicationLog.WriteInfo($"User with id {user.UserId} renamed from {user.Username} to {newUsername}.");
                i++;
            }
        }
    }
}
