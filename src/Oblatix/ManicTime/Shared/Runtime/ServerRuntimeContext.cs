namespace Oblatix.ManicTime.Shared.Runtime;

public class ServerRuntimeContext
{
    public DateTime StartedAt { get; } = DateTime.UtcNow;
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
