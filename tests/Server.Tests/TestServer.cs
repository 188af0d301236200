/*
 * Runs the real server in process for tests, on its own loopback port and temporary folder. The
 * constructor builds settings from the copied appsettings.json, creates the controller and, unless
 * told not to, initializes it with console output captured. Restart stops this instance and builds
 * a new one on the same folder and settings but a new port. Dispose stops the server and deletes
 * the folder unless a restarted instance still uses it.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Runtime;
using Server.Shell;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Server.Tests;

/// <summary>
/// The server started through WebHostController, as Program starts it, on a free loopback port
/// with its data and logs in a folder of its own.
/// </summary>
public sealed class TestServer : IDisposable
{
    public string Folder { get; }
    public JObject Settings { get; }
    /// <summary>
    /// Replaced by Create, so after a restart the new instance holds its own controller.
    /// </summary>
    public WebHostController Controller { get; private set; } = null!;
    public string Url => (string)Settings["Url"]!;
    public string? StartedUrl { get; private set; }
    public StringWriter ConsoleOutput { get; } = new();
    /// <summary>
    /// Set by the first Stop, so a later Stop from Dispose does nothing.
    /// </summary>
    private bool _stopped;
    /// <summary>
    /// Set by Restart, which tells Dispose to leave the folder for the new instance.
    /// </summary>
    private bool _restarted;

    public TestServer(Action<JObject>? configure = null, string? folder = null, bool start = true)
    {
        Folder = folder ?? Directory.CreateTempSubdirectory("server-tests").FullName;
        // Binding to port 0 lets the system pick a free port, which is read and then released for
        // the server to take.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The build's appsettings.json is the base, and Url, DataDir and LogsDir point into this
        // instance's folder.
        Settings = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));
        Settings["Url"] = $"http://127.0.0.1:{port}";
        Settings["DataDir"] = Path.Combine(Folder, "data");
        Settings["LogsDir"] = Path.Combine(Folder, "logs");
        // configure runs after the defaults, so a test's values replace them.
        configure?.Invoke(Settings);
        Create();
        if (start)
        {
            Start();
        }
    }

    public GlobalAppSettings AppSettings { get; private set; } = null!;

    /// <summary>
    /// The controller keeps its container in the private field _serviceProvider, read here by
    /// reflection.
    /// </summary>
    public IServiceProvider Services =>
        (IServiceProvider)typeof(WebHostController).GetField("_serviceProvider", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Controller)!;

    public T Get<T>() where T : notnull => (T)Services.GetService(typeof(T))!;

    private void Create()
    {
        AppSettings = new GlobalAppSettings(Settings);
        var writer = new FileLoggerWriter(Path.Combine(Folder, "logs"));
        // Sets the process-wide log writer, so log lines go to this instance's logs folder.
        ApplicationLog.Writer = writer;
        // The time-span delegate always returns zero.
        Controller = new WebHostController(AppSettings, writer, () => TimeSpan.Zero, new ServerRuntimeContext());
    }

    /// <summary>
    /// Reads the whole server.log of this instance's logs folder.
    /// </summary>
    public string Log() => File.ReadAllText(Path.Combine(Folder, "logs", "server.log"));

    /// <summary>
    /// The same server again, on the same folder, as after a restart.
    /// </summary>
    public TestServer Restart()
    {
        Stop();
        // Restart must set this, or disposing the old instance would delete the folder the new one
        // uses.
        _restarted = true;
        // All settings except Url are deep-cloned into the new instance, so it gets its own free
        // port but the same data and logs.
        return new TestServer(s =>
        {
            foreach (var property in Settings.Properties().Where(p => p.Name != "Url"))
            {
                s[property.Name] = property.Value.DeepClone();
            }
        }, Folder);
    }

    public void Start()
    {
        var console = Console.Out;
        // Startup lines written to the console are captured into ConsoleOutput, and the finally
        // block restores the real console even if startup throws.
        Console.SetOut(ConsoleOutput);
        try
        {
            StartedUrl = Controller.Initialize<Startup>(new ServerStartupArguments([]), [], start: true)!;
        }
        finally
        {
            Console.SetOut(console);
        }
    }

    public void Stop()
    {
        if (_stopped)
        {
            return;
        }
        _stopped = true;
        var console = Console.Out;
        Console.SetOut(ConsoleOutput);
        try
        {
            Controller.Stop("test");
            // Stop and Shutdown are called in this order.
            Controller.Shutdown();
        }
        finally
        {
            Console.SetOut(console);
        }
    }

    /// <summary>
    /// A client signed in through the stand-in's header, or not signed in for a null name.
    /// </summary>
    public HttpClient Client(string? user = "admin")
    {
        var client = new HttpClient { BaseAddress = new Uri(Url) };
        if (user != null)
        {
            client.DefaultRequestHeaders.Add("X-User", user);
        }
        return client;
    }

    public void Dispose()
    {
        Stop();
        // Only an instance that was never restarted deletes its folder.
        if (!_restarted)
        {
            Directory.Delete(Folder, true);
        }
    }
}
