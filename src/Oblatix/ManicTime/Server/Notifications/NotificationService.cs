namespace Oblatix.ManicTime.Server.Notifications;

/// <summary>
/// Only handed to UserService's constructor; no member of it is called here.
/// </summary>
public class NotificationService
{
}
