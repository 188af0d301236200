/*
 * Holds a process-wide default screenshot storage provider name, empty by default.
 */
namespace Oblatix.ManicTime.Shared.Screenshots;

public static class ScreenshotStorageConfigurationService
{
    public static string DefaultProviderName { get; set; } = "";
}
