using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public interface IUserService
{
    Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken);

    Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>?> GetUserOperationsOfExistingUsersAsync(
        IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default);
}

public interface IWindowsUserFinder
{
    WindowsUser Find(string username);
    WindowsUser FindBySecurityId(string securityIdentifier);
    Task<UserDetails> GetUserDetailsAsync(string securityIdentifier, CancellationToken cancellationToken);
}

public enum JoinedUserAssignmentResult
{
    AlwaysOk,
    OnlyIfConfigured
}

public record GetOrCreateUserResult(ServerUser User, JoinedUserAssignmentResult JoinedUserAssignmentResult);
