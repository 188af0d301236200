using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;
using RequiresUnreferencedCodeAttribute = System.Diagnostics.CodeAnalysis.RequiresUnreferencedCodeAttribute;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// A Windows account keyed by its security identifier, with details fetched on demand.
/// </summary>
[SupportedOSPlatform("windows")]
public class WindowsUser : IUserSource {
  private readonly Func<string, CancellationToken, Task<UserDetails>> _getUserDetailsBySidAsync;

  public WindowsUser(string securityId, string username,
      Func<string, CancellationToken, Task<UserDetails>> getUserDetailsBySidAsync = null) {
    UserKey = securityId;
    Username = username;
    // May be null when no way to fetch details is supplied.
    _getUserDetailsBySidAsync = getUserDetailsBySidAsync;
  }

  public string UserType => "Windows";

  public string UserKey { get; }

  public string Username { get; }

  public static WindowsUser Create(WindowsIdentity windowsIdentity,
      Func<string, CancellationToken, Task<UserDetails>> getUserDetailsBySidAsync = null) {
    if (windowsIdentity == null) {
      throw new ArgumentNullException(nameof(windowsIdentity));
    }
    // An anonymous identity has no user SID, so no key could be built.
    if (windowsIdentity.User == null) {
      throw new ArgumentException("Cannot create anonymous windows user.", nameof(windowsIdentity));
    }

    return new WindowsUser(windowsIdentity.User.ToString(), windowsIdentity.Name, getUserDetailsBySidAsync);
  }
}
