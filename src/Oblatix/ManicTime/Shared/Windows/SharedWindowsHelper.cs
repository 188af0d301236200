/*
 * Returns the domain name of the current user's account.
 */
namespace Oblatix.ManicTime.Shared.Windows;

public static class SharedWindowsHelper
{
    public static string GetMachineNetBiosDomain() => Environment.UserDomainName;
}
