namespace Oblatix.ManicTime.Shared.Screenshots.Settings;

/// <summary>
/// A null Dir means the default folder; a null ProviderName means the default storage provider.
/// </summary>
public record ScreenshotsSettings(bool Enabled, string? Dir, string? ProviderName, int? KeepDays, bool Configured);
