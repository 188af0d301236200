/*
 * Holds which hosting environment the process runs in, on-premises unless set otherwise.
 */
namespace Oblatix.ManicTime.Shared.Runtime;

public class ServerRuntimeContext
{
}

public enum HostEnvironmentType
{
    OnPremises,
    Cloud
}

public static class HostEnvironment
{
    public static HostEnvironmentType Type { get; set; } = HostEnvironmentType.OnPremises;
}
