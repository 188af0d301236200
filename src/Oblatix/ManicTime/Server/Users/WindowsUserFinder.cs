/*
 * Resolves Windows accounts by translating between NT account names and SIDs. The WindowsUser
 * objects it returns are wired back to this finder's details lookup. That lookup tries the local
 * machine store first and the domain second. Lookup errors are logged and yield null.
 */
using System.DirectoryServices.AccountManagement;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Windows;
using RequiresUnreferencedCodeAttribute = System.Diagnostics.CodeAnalysis.RequiresUnreferencedCodeAttribute;

namespace Oblatix.ManicTime.Server.Users;

public class WindowsUserFinder : IWindowsUserFinder {
  [SupportedOSPlatform("windows")]
  public WindowsUser Find(string username) {
    // A bare name gets the machine's NetBIOS domain prefixed, so "name" becomes "<domain>\name".
    // Forms containing '\' or '@' pass through unchanged.
    var fullUsername = username.Contains('\\') || username.Contains('@')
        ? username
        : $"{SharedWindowsHelper.GetMachineNetBiosDomain()}\\{username}";
    var ntAccount = new NTAccount(fullUsername);
    try {
      var sidIdentityReference = ntAccount.Translate(typeof(SecurityIdentifier));

      return FindByIdentityReference(sidIdentityReference);
    }
    catch (SystemException) {
      return null;
    }
  }

  [SupportedOSPlatform("windows")]
  public WindowsUser FindBySecurityId(string securityIdentifier) {
    // A malformed SID string makes the SecurityIdentifier constructor throw ArgumentException,
    // which is not caught here.
    var sidIdentityReference = new SecurityIdentifier(securityIdentifier);

    return FindByIdentityReference(sidIdentityReference);
  }

  [SupportedOSPlatform("windows")]
  public Task<UserDetails> GetUserDetailsAsync(string securityIdentifier, CancellationToken cancellationToken) {
    // The blocking directory queries run on the thread pool. The token passed to Task.Run only
    // stops the work from starting.
    return Task.Run(() => {
          try {
            foreach (var contextType in new[] { ContextType.Machine, ContextType.Domain }) {
              cancellationToken.ThrowIfCancellationRequested();
              var userDetails = GetUserDetails(securityIdentifier, contextType);
              cancellationToken.ThrowIfCancellationRequested();

              // A match without a name falls through to the domain context.
              if (userDetails?.Name != null) {
                return userDetails;
              }
            }
          }
          catch (Exception e) {
            // A cancellation thrown inside the loop lands here as well, so the caller gets null
            // instead of a cancelled task.
            ApplicationLog.WriteError(e);
          }
          return null;
        },
        cancellationToken);
  }

  [SupportedOSPlatform("windows")]
  private UserDetails GetUserDetails(string sid, ContextType contextType) {
    try {
      using var pc = new PrincipalContext(contextType);
      var userPrincipal = UserPrincipal.FindByIdentity(pc, sid);

      if (userPrincipal != null) {
        // When DisplayName is missing, the principal's Name is used instead.
        return new UserDetails(userPrincipal.DisplayName ?? userPrincipal.Name, userPrincipal.EmailAddress);
      }
    }
    catch (Exception e) {
      ApplicationLog.WriteError(e);
    }

    return null;
  }

  [SupportedOSPlatform("windows")]
  private WindowsUser FindByIdentityReference(IdentityReference sidIdentityReference) {
    try {
      var ntIdentityReference = sidIdentityReference.Translate(typeof(NTAccount));

      return new WindowsUser(sidIdentityReference.ToString(), ntIdentityReference.Value, GetUserDetailsAsync);
    }
    catch (IdentityNotMappedException) {
      return null;
    }
  }
}
