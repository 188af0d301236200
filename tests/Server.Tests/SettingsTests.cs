/*
 * Tests of the screenshot and setup settings endpoints: saving and reloading values, the
 * OpenIdConnect case, access checks, the deployment view, the tracker settings download, and the
 * checkUser status codes.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class SettingsTests
{
    /// <summary>
    /// Reads the screenshot settings as the UI sees them: enabled, dir and keepDays.
    /// </summary>
    private static async Task<JObject> GetScreenshotsAsync(HttpClient client) =>
        JObject.Parse(await client.GetStringAsync("ui-api/screenshotsSettings"));

    [Fact]
    public async Task ScreenshotSettingsAreSavedDisabledAndKeptOverRestart()
    {
        using var server = new TestServer();
        var client = server.Client();

        (await client.PostAsync("ui-api/screenshotsSettings?screenshotsEnabled=true&path=/tmp/shots&isPathDefault=false&daysLimitValue=30", null)).EnsureSuccessStatusCode();
        // The posted path and day limit come back as dir and keepDays.
        Assert.Equal<JToken>(JObject.Parse("""{"enabled":true,"dir":"/tmp/shots","keepDays":30}"""), await GetScreenshotsAsync(client), JToken.EqualityComparer);

        (await client.PostAsync("ui-api/screenshotsSettings?screenshotsEnabled=true&path=/tmp/other&isPathDefault=true&daysLimitValue=5", null)).EnsureSuccessStatusCode();
        // With isPathDefault=true the posted path is dropped, so dir is null, while keepDays still
        // changes to 5.
        Assert.Equal<JToken>(JObject.Parse("""{"enabled":true,"dir":null,"keepDays":5}"""), await GetScreenshotsAsync(client), JToken.EqualityComparer);

        (await client.PostAsync("ui-api/screenshotsSettings?screenshotsEnabled=false", null)).EnsureSuccessStatusCode();
        // Disabling keeps the earlier dir and keepDays, and the restart shows they were stored in
        // the data folder.
        using var restarted = server.Restart();
        Assert.Equal<JToken>(JObject.Parse("""{"enabled":false,"dir":null,"keepDays":5}"""), await GetScreenshotsAsync(restarted.Client()), JToken.EqualityComparer);
    }

    [Fact]
    public async Task UnderOpenIdConnectOnlyEnabledIsShownAndNothingChanges()
    {
        using var server = new TestServer(s =>
        {
            s["AuthenticationType"] = "OpenIdConnect";
            // Under OpenIdConnect, screenshot values are given in the configuration instead.
            s["Screenshots"] = JObject.Parse("""{"Enabled":true,"Dir":"/tmp/shots","KeepDays":30}""");
        });
        var client = server.Client();

        (await client.PostAsync("ui-api/screenshotsSettings?screenshotsEnabled=false", null)).EnsureSuccessStatusCode();

        // The post succeeds but changes nothing. Only enabled is shown, and dir and keepDays come
        // back null.
        Assert.Equal<JToken>(JObject.Parse("""{"enabled":true,"dir":null,"keepDays":null}"""), await GetScreenshotsAsync(client), JToken.EqualityComparer);
    }

    [Fact]
    public async Task SettingsEndpointsRefuseUsersWithoutTheOperation()
    {
        using var server = new TestServer();
        // The admin's request comes first so that admin becomes the first user, and "someone"
        // joins without settings rights.
        await server.Client().GetAsync("ui-api/setup");
        var user = server.Client("someone");

        Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync("ui-api/screenshotsSettings")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await user.PostAsync("ui-api/screenshotsSettings?screenshotsEnabled=false", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync("ui-api/setup")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await user.PostAsync("ui-api/setup", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync("ui-api/setup/checkUser?clientUsername=admin")).StatusCode);
        // With no user at all, the answer is 401, not 403.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client(null).GetAsync("ui-api/screenshotsSettings")).StatusCode);
    }

    [Fact]
    public async Task SetupShowsDeploymentSettingsWithoutThePassword()
    {
        using var server = new TestServer(s => s["ClientDeployment"] = JObject.Parse("""{"Server":{"Url":"http://server","Password":"secret"},"Tracking":{"Idle":5}}"""));

        var settings = JObject.Parse(await server.Client().GetStringAsync("ui-api/setup"));

        Assert.Equal("http://server", (string?)settings["server"]!["url"]);
        // The deployment password is left out of the view, while the server url is kept.
        Assert.Null((string?)settings["server"]!["password"]);
        // Sections other than server keep their configured property names, here Tracking and Idle.
        Assert.Equal(5, (int)settings["Tracking"]!["Idle"]!);
    }

    [Fact]
    public async Task SetupDownloadsTheTrackerSettingsWithTheServerUrl()
    {
        using var server = new TestServer();

        var response = await server.Client().PostAsync("ui-api/setup", null);

        // The answer is a download named ManicTimeTrackerSettings.json.
        Assert.Equal("attachment; filename=ManicTimeTrackerSettings.json", response.Content.Headers.ContentDisposition!.ToString());
        Assert.Equal("application/json", response.Content.Headers.ContentType!.MediaType);
        // The file holds only this server's Url and "_override":"forbid".
        Assert.Equal<JToken>(JObject.Parse($$"""{"server":{"url":"{{server.Url}}"},"_override":"forbid"}"""), JObject.Parse(await response.Content.ReadAsStringAsync()), JToken.EqualityComparer);
    }

    [Fact]
    public async Task CheckUserTellsInvalidValidAndLockedUsers()
    {
        using var server = new TestServer();
        var client = server.Client();
        // This request makes admin the first user before the locked user is saved.
        await client.GetAsync("ui-api/setup");
        var locked = ServerUser.CreateNew("ManicTime", "locked", "Locked", "Locked", null).Lock("secret");
        await server.Get<IUserDatabase>().SaveAsync(locked, CancellationToken.None);

        // checkUser answers 0 for an empty or unknown name.
        Assert.Equal("0", await client.GetStringAsync("ui-api/setup/checkUser?clientUsername="));
        Assert.Equal("0", await client.GetStringAsync("ui-api/setup/checkUser?clientUsername=nobody"));
        // It answers 1 for an existing user, matched here case-insensitively ("ADMIN" finds
        // "admin").
        Assert.Equal("1", await client.GetStringAsync("ui-api/setup/checkUser?clientUsername=ADMIN"));
        // It answers 2 for a locked user.
        Assert.Equal("2", await client.GetStringAsync("ui-api/setup/checkUser?clientUsername=Locked"));
    }

    [Fact]
    public async Task CheckUserOfAWindowsAccountIsInvalidOffWindows()
    {
        using var server = new TestServer(s => s["AuthenticationType"] = "Windows");

        // With Windows authentication and the tests not running on Windows, a domain account with
        // a password and a bare name both get 0.
        Assert.Equal("0", await server.Client().GetStringAsync("ui-api/setup/checkUser?clientUsername=DOMAIN%5Cuser&clientPassword=x&updateClientPassword=true"));
        Assert.Equal("0", await server.Client().GetStringAsync("ui-api/setup/checkUser?clientUsername=user"));
    }
}
