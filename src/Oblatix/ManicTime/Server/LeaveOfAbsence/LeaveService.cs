namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

/// <summary>
/// Only handed to UserService's constructor; no member of it is called here.
/// </summary>
public class LeaveService
{
}

/// <summary>
/// Only handed to UserService's constructor; no member of it is called here.
/// </summary>
public class LeaveTypeDatabase
{
}
