using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Screenshots;
using Oblatix.ManicTime.Shared.Screenshots.Settings;

namespace Oblatix.ManicTime.Server.App.Configs.Storage;

/// <summary>
/// Typed access to the settings stored under "Screenshots" and "ClientDeployment".
/// </summary>
public static class AppSettingsStorageExtensions
{
    private const string ScreenshotsKey = "Screenshots";
    private const string DeploymentKey = "ClientDeployment";

    public static ScreenshotsSettings GetScreenshotsSettings(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<ScreenshotsSettings?>(ScreenshotsKey) ?? DefaultScreenshotsSettings;

    public static void SetScreenshotsSettings(this IGlobalAppSettingsUpdater updater, ScreenshotsSettings settings) =>
        updater.Set(ScreenshotsKey, settings);

    public static void SetScreenshotsEnabled(this IGlobalAppSettingsUpdater updater, bool enabled) =>
        updater.Set(ScreenshotsKey, (updater.Get<ScreenshotsSettings?>(ScreenshotsKey) ?? DefaultScreenshotsSettings) with { Enabled = enabled });

    public static DeploymentFileDto? GetDeploymentContent(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<DeploymentFileDto?>(DeploymentKey);

    private static ScreenshotsSettings DefaultScreenshotsSettings =>
        new(false, null, ScreenshotStorageConfigurationService.DefaultProviderName, null, false);
}
