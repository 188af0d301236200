namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;

/// <summary>
/// Only handed to UserService's constructor; no member of it is called here.
/// </summary>
public class TagCombinationListDatabase
{
}
