/*
 * Represents a Windows account by its SID string and account name. It can fetch display details
 * through an optional injected delegate. WindowsUserFinder supplies its own GetUserDetailsAsync as
 * that delegate.
 */
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;
using RequiresUnreferencedCodeAttribute = System.Diagnostics.CodeAnalysis.RequiresUnreferencedCodeAttribute;

namespace Oblatix.ManicTime.Server.Users;

[SupportedOSPlatform("windows")]
public class WindowsUser : IUserSource {
  private readonly Func<string, CancellationToken, Task<UserDetails>> _getUserDetailsBySidAsync;

  public WindowsUser(string securityId, string username,
      Func<string, CancellationToken, Task<UserDetails>> getUserDetailsBySidAsync = null) {
    UserKey = securityId;
    Username = username;
    _getUserDetailsBySidAsync = getUserDetailsBySidAsync;
  }

  public string UserType => "Windows";

  public string UserKey { get; }

  public string Username { get; }

  /// <summary>
  /// Null when no way to fetch details was supplied; the lookup is cancelled after the timeout.
  /// </summary>
  public async Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) {
    if (_getUserDetailsBySidAsync == null) {
      return null;
    }
    // The linked source cancels when the caller's token fires or the timeout elapses. The timeout
    // only requests cancellation, so a delegate that ignores the token runs to completion.
    using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
    timeoutSource.CancelAfter(timeout);
    return await _getUserDetailsBySidAsync(UserKey, timeoutSource.Token).ConfigureAwait(false);
  }

  public static WindowsUser Create(WindowsIdentity windowsIdentity,
      Func<string, CancellationToken, Task<UserDetails>> getUserDetailsBySidAsync = null) {
    if (windowsIdentity == null) {
      throw new ArgumentNullException(nameof(windowsIdentity));
    }
    // Without a User SID there is no key to build the WindowsUser from.
    if (windowsIdentity.User == null) {
      throw new ArgumentException("Cannot create anonymous windows user.", nameof(windowsIdentity));
    }

    return new WindowsUser(windowsIdentity.User.ToString(), windowsIdentity.Name, getUserDetailsBySidAsync);
  }
}
