/*
 * Gets the allowed operations for one user by calling the batch method with a single-element
 * array. Single throws InvalidOperationException unless the result holds exactly one entry.
 */
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public static class UserServiceExtensions {
  public static async Task<IReadOnlySet<ServerUserOperation>> GetAllowedOperationsAsync(this IUserService userService,
      ServerUser user, int currentUserId, CancellationToken cancellationToken = default) {
    var operationsByUserId = await userService.GetUserOperationsOfExistingUsersAsync(new[] { user }, currentUserId,
        cancellationToken).ConfigureAwait(false);

    return operationsByUserId.Single().Value;
  }
}
