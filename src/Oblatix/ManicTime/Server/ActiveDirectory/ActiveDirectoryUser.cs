/*
 * Immutable record pairing a user's SID with display name and username.
 */
namespace Oblatix.ManicTime.Server.ActiveDirectory
{
    public record ActiveDirectoryUser(string Sid, string Name, string Username);
}
