/*
 * Works out which users the current user may see, running the checks in a fixed order. An empty
 * request returns nothing. Multitenant mode exposes only the current user. A request for just the
 * current user's id skips the database. Otherwise users are loaded and either returned whole, when
 * the token grants UsersManagement, or filtered down to team members the current user manages plus
 * the current user.
 */
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users.Filtering {
  public class VisibleUsersChecker {
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly IUserAccessor _userAccessor;
    private readonly IUserDatabase _userDatabase;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly TeamMembersChecker _teamMembersChecker;

    public VisibleUsersChecker(IAuthorizationTokenAccessor authorizationTokenAccessor,
        IUserAccessor userAccessor, IUserDatabase userDatabase, IMultitenancySettings multitenancySettings,
        TeamMembersChecker teamMembersChecker) {
      _authorizationTokenAccessor = authorizationTokenAccessor;
      _userAccessor = userAccessor;
      _userDatabase = userDatabase;
      _multitenancySettings = multitenancySettings;
      _teamMembersChecker = teamMembersChecker;
    }

    public async Task<ServerUser[]> GetAllUsersVisibleToCurrentUserAsync(CancellationToken cancellationToken = default) {
      return await GetUsersVisibleToCurrentUserAsync(null, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerUser[]> GetUsersVisibleToCurrentUserAsync(int[] userIdsToCheck,
        CancellationToken cancellationToken = default) {
      // A null array gives null == 0, which is false, so null passes on and means "all users".
      // Only an empty array returns empty here.
      if (userIdsToCheck?.Length == 0) {
        return Array.Empty<ServerUser>();
      }

      if (_multitenancySettings.Enabled) {
        // For example, a request for [5, 7] by user 7 yields just user 7. A request for [5] by
        // user 7 yields an empty array.
        return userIdsToCheck == null || userIdsToCheck.Contains(_userAccessor.User.UserId)
            ? new[] { _userAccessor.User }
            : Array.Empty<ServerUser>();
      }

      // This short-circuit avoids both the database query and the authorization checks when
      // callers ask only about themselves.
      if (userIdsToCheck?.Length == 1 && userIdsToCheck[0] == _userAccessor.User.UserId) {
        return new[] { _userAccessor.User };
      }

      var users = userIdsToCheck == null
          ? await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)
          : await _userDatabase.GetUsersAsync(cancellationToken, userIdsToCheck).ConfigureAwait(false);

      // A token with full UsersManagement rights returns the database result unfiltered.
      if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.UsersManagement)) {
        return users;
      }

      var authorizedUsersVisibleForCurrentUser = await _teamMembersChecker
          .GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation.UsersManagement, cancellationToken)
          .ConfigureAwait(false);

      // The current user's id is appended so they stay visible even when they are not in the team
      // list. For example, with team members 3 and 4 and current user 7, requesting [3, 5, 7]
      // returns users 3 and 7.
      var returnUserIds = authorizedUsersVisibleForCurrentUser.Select(a => a.UserId)
          .Append(_userAccessor.User.UserId)
          .ToHashSet();

      return users.Where(a => returnUserIds.Contains(a.UserId))
          .ToArray();
    }
  }
}
