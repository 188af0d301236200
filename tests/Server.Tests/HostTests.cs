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
        Assert.Equal(HttpStatusCode.NoContent, (await server.Client().GetAsync("ui-api/license")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client(null).GetAsync("ui-api/license")).StatusCode);
        Assert.Contains("Startup service PrimaryTeamsStartupService: Success", File.ReadAllText(Path.Combine(server.Folder, "logs", "server.log")));
    }
}
