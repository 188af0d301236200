/*
 * Holds a user as a mutable record that is stored as JSON. SecondaryTeams and ServerRoles are
 * marked JsonIgnore, so they never reach the stored JSON. The user database rebuilds
 * SecondaryTeams on each read. Every state-changing method routes through With. With clones the
 * instance, applies a lambda to the clone and returns it, so the caller's object is left as it
 * was. ResetPassword chains two such copies. Because the clone is shallow, all copies made from
 * one user share the same SecondaryTeams array and ServerRoles list.
 */
using Newtonsoft.Json;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// A user record. Setters change this instance; the methods that return a ServerUser change a copy.
/// </summary>
public class ServerUser
{
    public int UserId { get; set; }
    public string UserType { get; set; } = "";
    public string UserKey { get; set; } = "";
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string? Email { get; set; }
    public Guid? UserSourceGuid { get; set; }
    public bool IsAdUser { get; set; }
    public bool IsAutomaticLogon { get; set; }
    public bool Deleted { get; set; }
    public bool Archived { get; set; }
    public bool IsAdministratorByConfigurationFile { get; set; }
    public DateTime? LockedAt { get; set; }
    public string? InvitationToken { get; set; }
    public string? LockSecret { get; set; }
    public string? PasswordResetSecret { get; set; }
    public DateTime? PasswordResetDate { get; set; }
    public string? PasswordHash { get; set; }
    public string? Token { get; set; }
    public string? CookieSecret { get; set; }
    public string? MailError { get; set; }
    public int? PrimaryTeamId { get; set; }

    /// <summary>
    /// This is not part of the stored JSON. UserDatabase.ReadAsync fills it from team_members and
    /// leaves the primary team out.
    /// </summary>
    [JsonIgnore]
    public Team[] SecondaryTeams { get; set; } = [];

    /// <summary>
    /// This is not part of the stored JSON. The user database shown never loads it, so a freshly
    /// read user has an empty list.
    /// </summary>
    [JsonIgnore]
    public List<ServerRole> ServerRoles { get; set; } = [];

    /// <summary>
    /// IsAdUser follows the type: only "Windows" sets it to true.
    /// </summary>
    public static ServerUser CreateNew(string userType, string userKey, string username, string name, string? email) =>
        new() { UserType = userType, UserKey = userKey, Username = username, DisplayName = name, Email = email, IsAdUser = userType == "Windows" };

    public ServerUser Delete() => With(u => u.Deleted = true);

    public ServerUser Archive() => With(u => u.Archived = true);

    public ServerUser ForgetPassword(string secret, DateTime date) => With(u =>
    {
        u.PasswordResetSecret = secret;
        u.PasswordResetDate = date;
    });

    public ServerUser RemoveResetPassword() => With(u =>
    {
        u.PasswordResetSecret = null;
        u.PasswordResetDate = null;
    });

    public ServerUser Lock(string lockSecret) => With(u =>
    {
        u.LockSecret = lockSecret;
        // The lock time comes from the system clock in UTC, not from a TimeProvider.
        u.LockedAt = DateTime.UtcNow;
    });

    /// <summary>
    /// The new secrets go onto one copy, and RemoveResetPassword then makes a second copy with the
    /// reset secret and date cleared. For example, a user halfway through a reset ends with both
    /// set to null.
    /// </summary>
    public ServerUser ResetPassword(string passwordHash, string token, string cookieSecret) =>
        With(u => u.SetSecrets(passwordHash, token, cookieSecret)).RemoveResetPassword();

    /// <summary>
    /// This gives the same result as ResetPassword.
    /// </summary>
    public ServerUser ResetPasswordHard(string passwordHash, string token, string cookieSecret) =>
        ResetPassword(passwordHash, token, cookieSecret);

    /// <summary>
    /// Unlike ResetPassword, this clears the lock but leaves any pending password reset secret and
    /// date as they are.
    /// </summary>
    public ServerUser Unlock(string passwordHash, string? token, string? cookieSecret) => With(u =>
    {
        u.SetSecrets(passwordHash, token, cookieSecret);
        u.LockSecret = null;
        u.LockedAt = null;
    });

    public ServerUser SetMailError(string? mailError) => With(u => u.MailError = mailError);

    public ServerUser SetPrimaryTeamId(int? primaryTeamId) => With(u => u.PrimaryTeamId = primaryTeamId);

    /// <summary>
    /// A null e-mail keeps the stored one.
    /// </summary>
    public ServerUser Update(string username, string name, string userKey, string? email = null) => With(u =>
    {
        u.Username = username;
        u.DisplayName = name;
        u.UserKey = userKey;
        u.Email = email ?? u.Email;
    });

    /// <summary>
    /// This changes the instance it is called on, so it is only ever called on the copy inside
    /// With.
    /// </summary>
    private void SetSecrets(string passwordHash, string? token, string? cookieSecret)
    {
        PasswordHash = passwordHash;
        Token = token;
        CookieSecret = cookieSecret;
    }

    /// <summary>
    /// MemberwiseClone copies fields shallowly. The copy shares the SecondaryTeams array and the
    /// ServerRoles list with the original, so changing their contents shows in both, while
    /// assigning a new array or list to one does not.
    /// </summary>
    private ServerUser With(Action<ServerUser> change)
    {
        var copy = (ServerUser)MemberwiseClone();
        change(copy);
        return copy;
    }
}
