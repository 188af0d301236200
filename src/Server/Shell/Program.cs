/*
 * Loads the settings, points the application log at a file writer in the configured logs folder
 * and builds one WebHostController with a stopwatch as its uptime clock. On Windows without an
 * interactive session, it hands the controller to a Windows service and shuts it down when the
 * service run ends. Otherwise it starts the host with Startup and prints the URL. It then blocks
 * until Ctrl+C or SIGTERM sets a shared event, and then stops and shuts down the controller in
 * that order.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Runtime;

namespace Server.Shell;

public static class Program
{
    /// <summary>
    /// Reads the settings file (appsettings.json beside the program, or the path after --settings),
    /// starts the server and runs it until Ctrl+C or SIGTERM; on Windows, when not interactive, it
    /// runs as a Windows service instead.
    /// </summary>
    public static void Main(string[] args)
    {
        var settingsIndex = Array.IndexOf(args, "--settings");
        // A trailing --settings with no value after it falls back to the default path.
        var settingsPath = settingsIndex >= 0 && settingsIndex + 1 < args.Length
            ? args[settingsIndex + 1]
            : Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        var appSettings = GlobalAppSettings.Load(settingsPath);
        var fileLoggerWriter = new FileLoggerWriter(appSettings.GetSnapshot().LogsDir());
        ApplicationLog.Writer = fileLoggerWriter;
        var appTime = Stopwatch.StartNew();
        var controller = new WebHostController(appSettings, fileLoggerWriter, () => appTime.Elapsed, new ServerRuntimeContext());

        if (OperatingSystem.IsWindows() && !Environment.UserInteractive)
        {
            // ServiceBase.Run blocks until the service stops, so the shutdown runs afterwards.
            ServiceBase.Run(new WebHostService(controller));
            controller.Shutdown();
            return;
        }

        using var stopRequested = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) =>
        {
            // Setting Cancel keeps the process from ending at once, so the stop and shutdown below
            // still run.
            e.Cancel = true;
            stopRequested.Set();
        };
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
        {
            // Cancelling SIGTERM's default handling lets the same orderly stop path run.
            context.Cancel = true;
            stopRequested.Set();
        });

        var url = controller.Initialize<Startup>(new ServerStartupArguments(args), [], start: true);
        Console.WriteLine("Listening on " + url);
        stopRequested.Wait();
        controller.Stop("Console stop requested");
        controller.Shutdown();
    }
}
