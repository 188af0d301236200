/*
 * Immutable record of a group's SID, its name and its member users.
 */
using System.Collections.Generic;

namespace Oblatix.ManicTime.Server.ActiveDirectory
{
    public record ActiveDirectoryGroup(string Sid, string Name, IReadOnlyList<ActiveDirectoryUser> Users);
}
