using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Timelines;

public static class WorkTimeSettingsExtensions
{
    private const string Key = "WorkTime.CustomWorkTime";

    public static List<CustomWorkTimeSettings> GetWorkTimeCustomWorkTime(this IGlobalAppSettingsUpdater updater) =>
        updater.Get<List<CustomWorkTimeSettings>?>(Key) ?? [];

    public static void SetWorkTimeCustomWorkTime(this IGlobalAppSettingsUpdater updater, List<CustomWorkTimeSettings> customWorkTimes) =>
        updater.Set(Key, customWorkTimes);
}
