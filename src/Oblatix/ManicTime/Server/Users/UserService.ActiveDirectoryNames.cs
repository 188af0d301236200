/*
 * Refreshes stored users' username, display name and email from Windows account data, but only
 * when the configured authentication type is "Windows". The batch method handles users one after
 * another, awaiting each before the next. Each user also gets its own profiler task.
 */
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService {
  public async Task UpdateNamesFromActiveDirectoryAsync(IEnumerable<ServerUser> users,
      CancellationToken cancellationToken) {
    using var profiler = Profiler.Task("UserService.UpdateNamesFromActiveDirectory");

    foreach (var user in users) {
      await UpdateNameFromActiveDirectoryAsync(user, cancellationToken).ConfigureAwait(false);
    }
  }

  public async Task UpdateNameFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken) {
    using var profiler = Profiler.Task("UserService.UpdateNameFromActiveDirectory");

    // UserKey is treated as a SID here. Under any other authentication type no lookup happens and
    // the user is left unchanged.
    var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows"
        ? _windowsUserFinder.FindBySecurityId(user.UserKey)
        : null;

    if (windowsUser != null) {
      // Null details, or a null name or email within them, keep the stored values through the ??
      // fallbacks below.
      var userDetails = await windowsUser.GetUserDetailsAsync(TimeSpan.FromSeconds(30),
          cancellationToken);

      // The method saves only on a real change. A null detail never counts as a change, while a
      // different username always does.
      if ((userDetails?.Name != null && user.DisplayName != userDetails.Name) ||
          (user.Username != windowsUser.Username) || (userDetails?.Email != null && user.Email != userDetails.Email)) {
        await _userDatabase.SaveAsync(user.Update(windowsUser.Username, userDetails?.Name ?? user.DisplayName,
              user.UserKey, userDetails?.Email ?? user.Email), cancellationToken)
            .ConfigureAwait(false);
      }
    }
  }
}
