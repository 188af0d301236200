/*
 * Tests that start, stop and service-start a TestServer. They check the folders it creates, its
 * console and log lines, and how ui-api/license answers clients with and without the X-User
 * header.
 */
using System.Net;

namespace Server.Tests;

public class HostTests
{
    [Fact]
    public async Task StartedServerAnswersSignedInUserAndRefusesOthers()
    {
        using var server = new TestServer();

        Assert.True(Directory.Exists(Path.Combine(server.Folder, "data")));
        Assert.True(Directory.Exists(Path.Combine(server.Folder, "logs")));
        Assert.Contains(" started.", server.ConsoleOutput.ToString());
        Assert.Equal(server.Url, server.StartedUrl);
        // A fresh server has no licence stored, so the signed-in admin gets an empty 204 answer.
        Assert.Equal(HttpStatusCode.NoContent, (await server.Client().GetAsync("ui-api/license")).StatusCode);
        // Client(null) sends no X-User header, so the request is refused before it reaches the
        // licence endpoint.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client(null).GetAsync("ui-api/license")).StatusCode);
        Assert.Contains("Startup service PrimaryTeamsStartupService: Success", server.Log());
    }

    [Fact]
    public async Task StopClosesTheHostAndWritesTheStopLines()
    {
        using var server = new TestServer();

        server.Stop();

        Assert.Contains("{\"Type\":\"Output\",\"Description\":\"ManicTime Server ", server.ConsoleOutput.ToString());
        Assert.Contains(" stopped.\"}", server.ConsoleOutput.ToString());
        Assert.Contains("Application stopped at", server.Log());
        // After Stop nothing listens on the port, so the request fails at the connection and no
        // status code comes back.
        await Assert.ThrowsAsync<HttpRequestException>(() => server.Client().GetAsync("ui-api/license"));
    }

    [Fact]
    public async Task WindowsServiceStartRunsTheServer()
    {
        // With start: false the controller is created but not initialized, so the test can call
        // Controller.Start itself.
        using var server = new TestServer(start: false);

        server.Controller.Start(CancellationToken.None);

        Assert.Equal(HttpStatusCode.OK, (await server.Client().GetAsync("ui-api/screenshotsSettings")).StatusCode);
        // Calling Start a second time on a running controller throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => server.Controller.Start(CancellationToken.None));
    }
}
