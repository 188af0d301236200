/*
 * Licence tests covering the ui-api/license and check endpoints, persistence over restart, and
 * which users may read or change the licence. They also reach FileLicenseProvider and
 * Base32Decoder directly from the server's container, and check that new users are archived when
 * no licence is stored.
 */
using System.ComponentModel;
using System.Net;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class LicenseTests
{
    /// <summary>
    /// Turns a 204 empty body into null, so tests can assert that no licence is shown.
    /// </summary>
    private static async Task<JObject?> GetLicenseAsync(HttpClient client)
    {
        var body = await client.GetStringAsync("ui-api/license");
        return body.Length == 0 ? null : JObject.Parse(body);
    }

    [Fact]
    public async Task TrialIsStoredKeptOverRestartAndUnknownTypesChangeNothing()
    {
        using var server = new TestServer();
        var client = server.Client();
        // A new server starts without a licence.
        Assert.Null(await GetLicenseAsync(client));

        (await client.PostAsJsonAsync("ui-api/license", new { licenseType = "trial" })).EnsureSuccessStatusCode();
        (await client.PostAsJsonAsync("ui-api/license", new { licenseType = "other", licenseName = "A", licenseKey = "B" })).EnsureSuccessStatusCode();

        // The later post of the unknown type "other" left the stored trial untouched.
        Assert.Equal("trial", (string?)(await GetLicenseAsync(client))!["licenseType"]);
        // Restart reuses the same folder, so the trial read here comes from what the first server
        // stored.
        using var restarted = server.Restart();
        Assert.Equal("trial", (string?)(await GetLicenseAsync(restarted.Client()))!["licenseType"]);
    }

    [Fact]
    public async Task RefusedLicenceShowsNoLicenceData()
    {
        using var server = new TestServer();
        var client = server.Client();

        (await client.PostAsJsonAsync("ui-api/license", new { licenseType = "license", licenseName = "Acme", licenseKey = "123ABC-ABCDEFGHJKLMNPQR" }))
            .EnsureSuccessStatusCode();

        // The post of a well-formed but made-up key succeeds, yet no licence is shown afterwards.
        Assert.Null(await GetLicenseAsync(client));
    }

    [Theory]
    [InlineData("Acme", "123ABC-ABCDEFGHJKLMNPQR")]
    [InlineData(" ", " ")]
    public async Task CheckRefusesMadeUpAndBlankKeys(string name, string key)
    {
        using var server = new TestServer();

        // EscapeDataString keeps the blank " " values as real query values, so they reach the
        // check as blanks.
        var result = JObject.Parse(await server.Client().GetStringAsync($"ui-api/license/check?licenseName={Uri.EscapeDataString(name)}&licenseKey={Uri.EscapeDataString(key)}"));

        Assert.Equal("Invalid", (string?)result["errorMessage"]);
    }

    [Fact]
    public async Task LicenceEndpointsNeedTheUserViewOperation()
    {
        using var server = new TestServer();
        (await server.Client().PostAsJsonAsync("ui-api/license", new { licenseType = "trial" })).EnsureSuccessStatusCode();
        // The admin client made the first request above, so "someone" joins later as an ordinary
        // user.
        var user = server.Client("someone");

        Assert.Equal("trial", (string?)(await GetLicenseAsync(server.Client()))!["licenseType"]);
        // The ordinary user gets 204 even though a trial is stored.
        Assert.Equal(HttpStatusCode.NoContent, (await user.GetAsync("ui-api/license")).StatusCode);
        // For this user the check answers with no errorMessage, unlike the "Invalid" an admin gets
        // for a made-up key.
        Assert.Null((string?)JObject.Parse(await user.GetStringAsync("ui-api/license/check?licenseName=A&licenseKey=B"))["errorMessage"]);
        // Changing the licence needs the operation the ordinary user lacks, so the post is
        // Forbidden.
        Assert.Equal(HttpStatusCode.Forbidden, (await user.PostAsJsonAsync("ui-api/license", new { licenseType = "trial" })).StatusCode);
    }

    [Fact]
    public void FileProviderStoresReadsAndDeletesLicenceFilesAndRefusesMadeUpKeys()
    {
        using var server = new TestServer();
        var provider = server.Get<FileLicenseProvider>();
        var fileName = $"test-{Guid.NewGuid()}.lic";
        // Licence files live under Licenses in the test binaries folder, not in the server folder.
        // A unique name keeps runs apart, and the test deletes the file itself.
        var path = Path.Combine(AppContext.BaseDirectory, "Licenses", fileName);

        provider.StoreLicense(fileName, new LicenseInfo2("123ABC-ABCDEFGHJKLMNPQR", 1, "123ABC"));
        Assert.Equal("123ABC-ABCDEFGHJKLMNPQR", File.ReadAllLines(path)[0]);
        // The stored made-up key is read back as no licence.
        Assert.Null(provider.GetLicense(fileName));
        provider.DeleteLicense(fileName);
        Assert.False(File.Exists(path));

        // LoadLicense with a made-up key returns null and leaves no file behind.
        Assert.Null(provider.LoadLicense(fileName, "123ABC-ABCDEFGHJKLMNPQR"));
        Assert.False(File.Exists(path));
        // The ComponentModel overload returns null when allowExceptions is false and throws
        // LicenseException when it is true.
        Assert.Null(provider.GetLicense(LicenseManager.CurrentContext, typeof(LicenseTests), null, false));
        Assert.Throws<LicenseException>(() => provider.GetLicense(LicenseManager.CurrentContext, typeof(LicenseTests), this, true));
    }

    [Fact]
    public void KeysOfAnotherShapeAreRefusedBeforeAnySignatureIsMade()
    {
        using var server = new TestServer();
        var provider = server.Get<FileLicenseProvider>();

        Assert.Null(provider.ReadLicense(null));
        // The first group has five characters instead of six, so the key is refused.
        Assert.Null(provider.ReadLicense("12345-ABCDEFGHJKLMNPQR"));
        // ResolveKey trims the key and upper-cases it.
        Assert.Equal("123ABC-XYZ", provider.ResolveKey(" 123abc-xyz "));
    }

    [Fact]
    public async Task CurrentDateIsTheClocksDateWhateverIsStored()
    {
        // The configured CurrentDate is set so the test can show that it is ignored.
        using var server = new TestServer(s => s["CurrentDate"] = "2000-01-01");

        await server.AppSettings.SetAsync("CurrentDate", "2001-01-01", CancellationToken.None);

        // Neither the configured value nor the one set at run time is returned; the snapshot gives
        // today's local date.
        Assert.Equal(DateOnly.FromDateTime(DateTime.Today), server.AppSettings.GetSnapshot().Get<DateOnly>("CurrentDate"));
    }

    [Fact]
    public void Base32DecoderDecodesEveryCharacter()
    {
        // Each character becomes one byte holding its digit value, and lower-case letters are
        // accepted: '0' gives 0, 'a' gives 10 and 'z' gives 35.
        Assert.Equal(new byte[] { 0, 10, 35 }, Base32Decoder.Decode("0az"));
        Assert.Null(Base32Decoder.Decode(null));
        // A character outside the alphabet, here '-', throws ArgumentException.
        Assert.Throws<ArgumentException>(() => Base32Decoder.Decode("0-"));
    }

    [Fact]
    public async Task WithoutLicenceASecondNewUserIsStoredArchived()
    {
        using var server = new TestServer();

        // Each request with a new X-User name creates that user. "first" is created before
        // "second".
        await server.Client("first").GetAsync("ui-api/license");
        await server.Client("second").GetAsync("ui-api/license");

        var users = await server.Get<IUserDatabase>().GetAllUsersAsync(CancellationToken.None);
        Assert.False(users.Single(u => u.Username == "first").Archived);
        // Without a licence only the first new user stays active, and the second is stored
        // archived.
        Assert.True(users.Single(u => u.Username == "second").Archived);
    }
}
