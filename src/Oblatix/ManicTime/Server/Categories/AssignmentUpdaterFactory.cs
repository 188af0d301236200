namespace Oblatix.ManicTime.Server.Categories;

/// <summary>
/// Only handed to UserService's constructor; no member of it is called here.
/// </summary>
public class AssignmentUpdaterFactory
{
}
