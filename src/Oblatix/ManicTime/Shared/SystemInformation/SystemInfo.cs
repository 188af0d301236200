/*
 * Reports the application version from the informational version with any build suffix cut off
 * ("1.2.3+abc" gives "1.2.3"), else the assembly version; the machine name can be overridden at
 * init.
 */
using System.Reflection;

namespace Oblatix.ManicTime.Shared.SystemInformation;

public class SystemInfo
{
    public static SystemInfo Current { get; } = new();

    public string ApplicationVersionString { get; } =
        typeof(SystemInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
        ?? typeof(SystemInfo).Assembly.GetName().Version!.ToString();
}

public class SystemEnvironment
{
    public string MachineName { get; init; } = Environment.MachineName;
}
