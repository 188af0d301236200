/*
 * Clears stale password resets and locks single users in the user database, each inside a profiler
 * scope. Cleanup loads all users, filters them in memory and saves each expired one separately.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.TimeProviders;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
	public partial class UserService : IUserService
	{
		public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken = default)
		{
			using var _ = Profiler.Task("UserService.RemoveAllExpiredPasswordResetsAsync", null);

			var users = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);
			// Expired means a secret with no date, or a date more than one day old: 25 hours gives
			// TotalDays near 1.04 and is cleared, while exactly 24 hours is kept.
			foreach (var user in users.Where(a => a.PasswordResetSecret != null
					&& (!a.PasswordResetDate.HasValue
					|| _timeProvider.GetUtcDateTimeNow(DateTimeKind.Utc).Subtract(a.PasswordResetDate.Value).TotalDays > 1)))
				await _userDatabase.SaveAsync(user.RemoveResetPassword(), cancellationToken).ConfigureAwait(false);
		}

		public async Task<ServerUser?> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
		{
			using var _ = Profiler.Task("UserService.LockUserAsync", null);

			// The cast throws if the source is not a ManicTimeUser.
			var manicTimeUser = (ManicTimeUser) user;
			if (String.IsNullOrEmpty(manicTimeUser.LockSecret))
				throw new ArgumentException("LockUser arguments are missing.");

			// SingleOrDefault throws if several users share the type and key; no match yields
			// null.
			var foundUser = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
			if (foundUser == null)
				return null;

			// Stores the TripleDesCipher.Encrypt output, not the raw lock secret.
			var lockedUser = foundUser.Lock(TripleDesCipher.Encrypt(manicTimeUser.LockSecret));
			return await _userDatabase.SaveAsync(lockedUser, cancellationToken).ConfigureAwait(false);
		}
	}
}
