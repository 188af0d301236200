/*
 * Deletes a user by saving the record in its deleted form and then clearing what points at it.
 * DeleteAsync stops early when the user is absent or already flagged deleted. Otherwise it runs
 * three cleanup steps in order: custom work times in the app settings, the user's timelines, then
 * the remaining database references. Each step awaits the one before, so an exception skips the
 * later ones.
 */
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.Users;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("UserService.Delete");

        // SingleOrDefault gives null when no user matches and throws if the query returns more
        // than one.
        var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
        if (user == null || user.Deleted)
        {
            return;
        }
        // The record returned by SaveAsync replaces the local one, so the cleanup works from the
        // saved record.
        user = await _userDatabase.SaveAsync(user.Delete(), cancellationToken).ConfigureAwait(false);
        await RemoveAllUserReferencesAsync(user, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes the user's custom work times, its timelines and every reference the database holds.
    /// </summary>
    private async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
    {
        await RemoveCustomWorkTimesAsync(user.UserId, cancellationToken).ConfigureAwait(false);
        await DeleteUserTimelinesAsync(user.UserId, cancellationToken).ConfigureAwait(false);
        await _userDatabase.RemoveAllReferencesToUserAsync(user.UserId, cancellationToken).ConfigureAwait(false);
    }

    private async Task RemoveCustomWorkTimesAsync(int userId, CancellationToken cancellationToken)
    {
        var snapshot = _globalAppSettings.GetSnapshot();
        // The full updater is used only when authentication is OpenID Connect and multitenancy is
        // enabled; any other combination edits the global scope. Getting the updater ignores the
        // caller's token, and only the commit honours it.
        using var updater = snapshot.AuthenticationType() == "OpenIdConnect" && snapshot.MultitenancyEnabled()
            ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None)
            : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
        var customWorkTimes = updater.GetWorkTimeCustomWorkTime();
        var userCustomWorkTimes = customWorkTimes.Where(x => x.UserId == userId).ToArray();
        // Settings are written back only when the user had at least one custom work time.
        if (userCustomWorkTimes.Any())
        {
            customWorkTimes.RemoveRange(userCustomWorkTimes);
            updater.SetWorkTimeCustomWorkTime(customWorkTimes);
            await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
    {
        // All timelines are loaded and filtered in memory. Each match is deleted one after another
        // with the reason text "DeleteUser".
        foreach (var timeline in (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false)).Where(x => x.UserId == userId))
        {
            await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, "DeleteUser", null, cancellationToken).ConfigureAwait(false);
        }
    }
}
