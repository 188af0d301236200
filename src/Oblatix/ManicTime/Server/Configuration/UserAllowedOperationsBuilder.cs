using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Configuration;

/// <summary>
/// What the current user may do with a user: nobody deletes or locks itself, the password
/// operations exist only for the server's own sign-in, and an archived user is activated only
/// while the licence has room.
/// </summary>
public class UserAllowedOperationsBuilder(string authenticationType, int currentUserId, bool isUserLimitReached)
{
    public IReadOnlySet<ServerUserOperation> Build(ServerUser user)
    {
        var operations = new HashSet<ServerUserOperation> { ServerUserOperation.Edit };
        var isSelf = user.UserId == currentUserId;
        if (!isSelf && !user.Deleted)
        {
            operations.Add(ServerUserOperation.Delete);
        }
        if (authenticationType == "ManicTime" && user.UserType == "ManicTime")
        {
            operations.Add(ServerUserOperation.ResetPassword);
            operations.Add(user.LockSecret == null ? ServerUserOperation.Lock : ServerUserOperation.Unlock);
            if (isSelf)
            {
                operations.Remove(ServerUserOperation.Lock);
            }
        }
        if (user.Archived && !isUserLimitReached)
        {
            operations.Add(ServerUserOperation.Activate);
        }
        return operations;
    }
}

public class UsersAllowedOperationsBuilder(UserAllowedOperationsBuilder userAllowedOperationsBuilder)
{
    public IReadOnlySet<ServerUserOperation> Build(ServerUser user) => userAllowedOperationsBuilder.Build(user);
}
