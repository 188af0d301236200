/*
 * Defines how a user source names a user: a type, a key, a username and an optional source GUID,
 * plus a way to fetch display name and e-mail. ManicTimeUser implements it for the server's own
 * sign-in and keys the user by its lower-cased name. The remaining types are a not-found
 * exception, the operation kinds and a holder for the current user.
 */
namespace Oblatix.ManicTime.Shared.Users;

public interface IUserSource
{
    string UserType { get; }
    string UserKey { get; }
    string Username { get; }
    /// <summary>
    /// The default is null, so a source only supplies a GUID by overriding this.
    /// </summary>
    Guid? UserSourceGuid => null;
    Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken);
}

public record UserDetails(string? Name, string? Email);

/// <summary>
/// A user of the server's own sign-in, with the secrets of the request that names it.
/// </summary>
public class ManicTimeUser(string username) : IUserSource
{
    public string UserType => "ManicTime";
    /// <summary>
    /// Lower-casing means "Bob" and "bob" share one key.
    /// </summary>
    public string UserKey => Username.ToLowerInvariant();
    public string Username { get; } = username;
    public string? PasswordResetSecret { get; init; }
    public DateTime? PasswordResetDate { get; init; }
    public string? LockSecret { get; init; }
    public string? Password { get; init; }
    public string? Token { get; init; }
    public string? CookieSecret { get; init; }

    public Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
        Task.FromResult<UserDetails?>(new UserDetails(Username, null));
}

public class UserNotFoundException() : Exception("User not found.");

public enum ServerUserOperation
{
    Edit,
    Delete,
    Lock,
    Unlock,
    ResetPassword,
    Activate
}

public interface IUserAccessor
{
    ServerUser User { get; set; }
}

public class UserAccessor : IUserAccessor
{
    public ServerUser User { get; set; } = null!;
}
