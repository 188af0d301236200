/*
 * Tests of services resolved from the running host: the category API key provider, data-protection
 * key storage, telemetry sampling, the ui-api/requests authorization, and building moved resources
 * from their sources.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Oblatix.ManicTime.Server.SharedReports;
using Oblatix.ManicTime.Server.UserDataMoving.Target;
using Oblatix.ManicTime.Server.Web;

namespace Server.Tests;

public class RestTests
{
    [Fact]
    public async Task HashedApiKeyIsNullWithoutLicenceAndTheDocumentDayHashForATrial()
    {
        using var server = new TestServer();
        var provider = server.Get<IWebCatApiKeyProvider>();
        // Before any licence is stored, the provider returns null.
        Assert.Null(await provider.GetApiKeyAsync());

        (await server.Client().PostAsJsonAsync("ui-api/license", new { licenseType = "trial" })).EnsureSuccessStatusCode();

        var day = DateOnly.FromDateTime(DateTime.UtcNow).DayNumber;
        // For a trial the key starts with the Base64 of the four bytes of today's UTC DayNumber,
        // followed by an underscore.
        Assert.StartsWith(Convert.ToBase64String(BitConverter.GetBytes(day)) + "_", await provider.GetApiKeyAsync());
    }

    [Fact]
    public async Task CloudApiKeyIsReadFromSettingsAgainAfterAChange()
    {
        // On a Cloud host the API key comes from the apiKey of the automaticCategoryAssignment
        // setting.
        using var server = new TestServer(s =>
        {
            s["HostEnvironment"] = "Cloud";
            s["automaticCategoryAssignment"] = JObject.Parse("""{"apiKey":"first"}""");
        });
        var provider = server.Get<IWebCatApiKeyProvider>();
        Assert.Equal("first", await provider.GetApiKeyAsync());

        await server.AppSettings.SetAsync("automaticCategoryAssignment", new { apiKey = "second" }, CancellationToken.None);

        // The provider reads the setting again on each call, so the changed value shows without a
        // restart.
        Assert.Equal("second", await provider.GetApiKeyAsync());
    }

    [Fact]
    public void DataProtectionKeysAreStoredEncryptedAndReadBackAfterRestart()
    {
        using var server = new TestServer();
        // Protecting a payload makes the host create its first key, written as key-*.xml under
        // data.
        var protectedText = ((WebHost)server.Get<IWebHost>()).Services.GetRequiredService<IDataProtectionProvider>().CreateProtector("test").Protect("payload");
        var keyFile = Assert.Single(Directory.GetFiles(Path.Combine(server.Folder, "data", "DataProtection-Keys"), "key-*.xml"));
        // The file text holds no "<key" element, so the key is not stored as plain XML.
        Assert.DoesNotContain("<key", File.ReadAllText(keyFile));
        // A file that is not a valid key is placed next to the real one, to see how loading treats
        // it.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(keyFile)!, "broken.xml"), "not a key");

        using var restarted = server.Restart();

        // After restart the first server's payload can still be unprotected, so the key was read
        // back from disk.
        Assert.Equal("payload", ((WebHost)restarted.Get<IWebHost>()).Services.GetRequiredService<IDataProtectionProvider>().CreateProtector("test").Unprotect(protectedText));
        // Only the real key is returned; the broken file is not counted.
        Assert.Single(restarted.Get<IXmlRepository>().GetAllElements());
        // While the key file is held open with FileShare.None, GetAllElements returns an empty
        // list instead of throwing.
        using (File.Open(keyFile, FileMode.Open, FileAccess.Read, FileShare.None))
        {
            Assert.Empty(restarted.Get<IXmlRepository>().GetAllElements());
        }
        Assert.True(File.Exists(keyFile));
        // The locked key file survives, while the broken file has been deleted.
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(keyFile)!, "broken.xml")));
        // A friendly name containing "../" is refused with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => restarted.Get<IXmlRepository>().StoreElement(new System.Xml.Linq.XElement("key"), "../key"));
    }

    [Fact]
    public void SamplingFromSettingsKeepsChosenItems()
    {
        using var server = new TestServer();
        var configuration = ((WebHost)server.Get<IWebHost>()).Services.GetRequiredService<TelemetryConfiguration>();
        Assert.Contains(configuration.DefaultTelemetrySink.TelemetryProcessors, p => p is ExtendedSamplingTelemetryProcessor);
        // The sampling percentage of 50 comes from appsettings.json and is written to the log at
        // startup.
        Assert.Contains("Sampling enabled: {\"Percentage\":50.0", server.Log());

        // Items whose category starts with Microsoft.AspNetCore, or whose severity is at least
        // Warning, are meant to be kept.
        var processor = new ExtendedSamplingTelemetryProcessor(new NullProcessor(), ["Microsoft.AspNetCore"], SeverityLevel.Warning);
        var error = new TraceTelemetry("e", SeverityLevel.Error);
        var routing = new TraceTelemetry("r", SeverityLevel.Information) { Properties = { ["CategoryName"] = "microsoft.aspnetcore.Routing" } };
        var other = new TraceTelemetry("o", SeverityLevel.Information) { Properties = { ["CategoryName"] = "App" } };
        foreach (var item in new[] { error, routing, other })
        {
            processor.Process(item);
        }

        // Error is at or above Warning and the routing category matches the prefix regardless of
        // case, so both are marked 100. "App" matches neither, so its percentage stays null.
        Assert.Equal([100, 100, null], new[] { error, routing, other }.Select(t => ((ISupportSampling)t).SamplingPercentage));
    }

    /// <summary>
    /// A terminal processor that does nothing, so the test sees only how the sampling processor
    /// marks items.
    /// </summary>
    private sealed class NullProcessor : ITelemetryProcessor
    {
        public void Process(Microsoft.ApplicationInsights.Channel.ITelemetry item)
        {
        }
    }

    [Fact]
    public async Task UiRequestsNeedASignedInUser()
    {
        using var server = new TestServer();

        // Without a signed-in user, even an unknown request name gets 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client(null).PostAsync("ui-api/requests/unknown", null)).StatusCode);
        // With a user, the same unknown request gets 404.
        Assert.Equal(HttpStatusCode.NotFound, (await server.Client().PostAsync("ui-api/requests/unknown", null)).StatusCode);
    }

    [Fact]
    public void MovedResourcesAreBuiltFromTheirSources()
    {
        var report = new SharedReport { Id = 3, Hash = "h", Name = "n", TagCombinations = ["a"], BillableFilterType = 2 };
        var time = DateTimeOffset.UtcNow;

        // Each resource is built by copying the fields of its source.
        var resource = SharedReportResource.Create(report);
        var screenshot = ScreenshotDocumentsResource.Create("user", "pc", time, 7);

        Assert.Equal((3, "h", "n", 2), (resource.Id, resource.Hash, resource.Name, resource.BillableFilterType));
        // TagCombinations is the same list instance as the report's, not a copy.
        Assert.Same(report.TagCombinations, resource.TagCombinations);
        Assert.Equal(("user", "pc", time, 7L), (screenshot.OpenIdConnectUserId, screenshot.EnvironmentId, screenshot.ScreenshotTime, screenshot.Sequence));
    }
}
