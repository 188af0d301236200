namespace Oblatix.ManicTime.Server;

public class ServerStartupArguments(string[] args)
{
    public string[] Args { get; } = args;
}
