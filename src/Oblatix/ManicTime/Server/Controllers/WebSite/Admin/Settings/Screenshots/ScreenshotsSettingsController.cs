/*
 * Serves the admin screenshot settings over ui-api/screenshotsSettings to callers with
 * EditScreenshotSettings. Reading returns the enabled flag, folder and retention days from a fresh
 * global settings snapshot, or only the enabled flag when authentication is OpenIdConnect. Saving
 * under OpenIdConnect changes nothing. Otherwise it opens a global-scope updater, applies the
 * change and commits it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.App.Configs.Storage;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Screenshots.Settings;
using Oblatix.ManicTime.Shared.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Screenshots;

[Route("ui-api/screenshotsSettings")]
[Authorize]
public class ScreenshotsSettingsController : Controller
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    /// <summary>
    /// Only the save path reads this, for the authentication type; reads take their snapshot from
    /// _globalAppSettings instead.
    /// </summary>
    private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
    private readonly GlobalAppSettings _globalAppSettings;

    public ScreenshotsSettingsController(IAuthorizationTokenAccessor authorizationTokenAccessor,
        IGlobalAppSettingsSnapshot appSettingsSnapshot, GlobalAppSettings globalAppSettings)
    {
        this._authorizationTokenAccessor = authorizationTokenAccessor;
        this._appSettingsSnapshot = appSettingsSnapshot;
        _globalAppSettings = globalAppSettings;
    }

    [HttpGet]
    [Route("")]
    public ScreenshotsSettingsViewModel GetScreenshotsSettings(CancellationToken cancellationToken)
    {
        var snapshot = _globalAppSettings.GetSnapshot();
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotSettings);

        ScreenshotsSettings screenshotsSettings = snapshot.GetScreenshotsSettings();

        // Under OpenIdConnect only Enabled is filled, so Dir and KeepDays come back null.
        if (snapshot.AuthenticationType() == "OpenIdConnect")
        {
            return new ScreenshotsSettingsViewModel() { Enabled = screenshotsSettings.Enabled };
        }

        return new ScreenshotsSettingsViewModel()
        {
            Enabled = screenshotsSettings.Enabled,
            KeepDays = screenshotsSettings.KeepDays,
            Dir = screenshotsSettings.Dir
        };
    }

    [HttpPost]
    [Route("")]
    public async Task SaveScreenshotsSettings(bool screenshotsEnabled, string path, bool isPathDefault,
        int? daysLimitValue)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditScreenshotSettings);

        if (_appSettingsSnapshot.AuthenticationType() == "OpenIdConnect")
        {
            // Returning early leaves the stored settings untouched, and the request still
            // completes normally.
            return;
        }

        if (screenshotsEnabled)
        {
            using IGlobalAppSettingsUpdater updater =
                await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);

            // Enabling writes a complete settings object. With isPathDefault true the given path
            // is ignored and null is stored as the folder, and daysLimitValue is stored as sent,
            // including null.
            updater.SetScreenshotsSettings(new ScreenshotsSettings(true, isPathDefault ? null : path, null, daysLimitValue, true));
            // CancellationToken.None keeps a client disconnect from cancelling the commit; the
            // using declaration disposes the updater after it.
            await updater.CommitAsync(CancellationToken.None);
        }
        else
        {
            using IGlobalAppSettingsUpdater updater =
                await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
            // Disabling changes only the enabled flag, so the stored folder and day limit stay as
            // they were.
            updater.SetScreenshotsEnabled(screenshotsEnabled);
            await updater.CommitAsync(CancellationToken.None);
        }
    }
}

public class ScreenshotsSettingsViewModel
{
    public bool Enabled { get; set; }
    public string Dir { get; set; }
    public int? KeepDays { get; set; }
}
