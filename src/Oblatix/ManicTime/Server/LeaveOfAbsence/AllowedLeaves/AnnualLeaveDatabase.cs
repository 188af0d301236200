namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

/// <summary>
/// Only handed to UserService's constructor; no member of it is called here.
/// </summary>
public class AnnualLeaveDatabase
{
}
