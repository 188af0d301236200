namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// Only handed to UserService's constructor; no member of it is called here.
/// </summary>
public class TokenGenerator
{
}
