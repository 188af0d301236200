/*
 * Grants permissions as a set of Operation values checked on each call, with a settable holder of
 * the current token.
 */
namespace Oblatix.ManicTime.Shared.Security;

public enum Operation
{
    UserView,
    UsersManagement,
    EditScreenshotSettings,
    ViewClientSetup,
    TimelineEdit
}

/// <summary>
/// The operations the signed-in user may run; AssertAuthorized refuses any other one, which the
/// request pipeline answers with 403.
/// </summary>
public class AuthorizationToken(IEnumerable<Operation> operations)
{
    public static readonly AuthorizationToken None = new([]);

    /// <summary>
    /// Built from every Operation value, so All grants a new enum member without further change.
    /// </summary>
    public static readonly AuthorizationToken All = new(Enum.GetValues<Operation>());

    /// <summary>
    /// Duplicates in the input collapse into the set.
    /// </summary>
    private readonly HashSet<Operation> _operations = [.. operations];

    public bool IsAuthorized(Operation op) => _operations.Contains(op);

    public void AssertAuthorized(Operation op)
    {
        if (!IsAuthorized(op))
        {
            throw new UnauthorizedAccessException($"Operation {op} is not allowed.");
        }
    }
}

public interface IAuthorizationTokenAccessor
{
    AuthorizationToken Token { get; set; }
}

public class AuthorizationTokenAccessor : IAuthorizationTokenAccessor
{
    /// <summary>
    /// Until a token is set, every check fails.
    /// </summary>
    public AuthorizationToken Token { get; set; } = AuthorizationToken.None;
}
