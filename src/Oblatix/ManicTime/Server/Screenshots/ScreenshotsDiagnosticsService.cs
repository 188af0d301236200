using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>
/// Keeps the ids of the users whose screenshots go to the inbox in the setting "Screenshots.InboxModeUserIds".
/// </summary>
public class ScreenshotsDiagnosticsService(GlobalAppSettings globalAppSettings)
{
    private const string Key = "Screenshots.InboxModeUserIds";

    public async Task EnableScreenshotsInboxModeForTenantAdminsAsync(ServerUser[] users, CancellationToken cancellationToken)
    {
        using var updater = await globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        var userIds = updater.Get<int[]?>(Key) ?? [];
        var newUserIds = userIds.Union(users.Select(u => u.UserId)).ToArray();
        if (newUserIds.Length != userIds.Length)
        {
            updater.Set(Key, newUserIds);
            await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
