namespace Oblatix.ManicTime.Shared.Multitenancy.Users;

/// <summary>
/// Only handed to UserService's constructor; no member of it is called here.
/// </summary>
public interface IUserContextScopeFactory
{
}

public class UserContextScopeFactory : IUserContextScopeFactory
{
}
