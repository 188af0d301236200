namespace Oblatix.ManicTime.Server.ActiveDirectory
{
    /// <summary>
    /// The directory lookup service; it is only registered, on Windows, and no member of it is called here.
    /// </summary>
    public interface IActiveDirectoryApi
    {
    }

    [SupportedOSPlatform("windows")]
    public class WindowsActiveDirectoryApi : IActiveDirectoryApi
    {
    }
}
