/*
 * Builds and runs the server's web host. Initialize creates the directories, configures the
 * Autofac container and takes the web host and startup-service controller from it. Stop later
 * tears these down in order: stop the host, dispose it, stop startup services, stop profiling.
 * Each teardown step is isolated, so one failure is logged and the rest still run.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using Autofac;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Logging.LogEntries;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Runtime;
using Oblatix.ManicTime.Shared.Screenshots;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Server.Host.WindowsService;
using Oblatix.ManicTime.Server.Web;
using Microsoft.Extensions.DependencyInjection;

namespace Server.Shell;

public class WebHostController
{
    private readonly GlobalAppSettings _appSettings;
    private readonly FileLoggerWriter _fileLoggerWriter;
    private readonly Func<TimeSpan> _getAppTime;
    private readonly ServerRuntimeContext _runtimeContext;
    /// <summary>
    /// These three stay null until Initialize resolves them; Stop checks for null and skips the
    /// parts that were never set up.
    /// </summary>
    private IServiceProvider? _serviceProvider;
    private IWebHost? _webHost;
    private StartupServiceController? _startupServiceController;

    public WebHostController(
        GlobalAppSettings appSettings,
        FileLoggerWriter fileLoggerWriter,
        Func<TimeSpan> getAppTime,
        ServerRuntimeContext runtimeContext)
    {
        _appSettings = appSettings;
        _fileLoggerWriter = fileLoggerWriter;
        _getAppTime = getAppTime;
        _runtimeContext = runtimeContext;
    }

    public void Stop(string reason)
    {
        try
        {
            using (Profiler.NewTask(nameof(WebHostController) + "." + nameof(Stop)))
            {
                // Each step gets its own ExecuteAndLogError, so an exception in one step does not
                // skip the steps after it.
                ExecuteAndLogError(() =>
                {
                    if (_webHost == null)
                    {
                        // With no host there is nothing to stop, so only the message is logged.
                        ApplicationLog.WriteInfo("Stopping server (" + reason + ")...");
                        return;
                    }
                    _webHost.Stop(reason);
                });
                ExecuteAndLogError(() =>
                {
                    // The host is disposed and cleared only if it implements IDisposable;
                    // otherwise the field keeps its reference.
                    if (_webHost is IDisposable disposable)
                    {
                        disposable.Dispose();
                        _webHost = null;
                    }
                });
                ExecuteAndLogError(() =>
                {
                    // Services get one minute to stop, but the token caps the wait at three
                    // minutes; when it fires, Wait throws OperationCanceledException, which the
                    // wrapper logs.
                    var cancellationTokenSource = new CancellationTokenSource();
                    cancellationTokenSource.CancelAfter(TimeSpan.FromMinutes(3));
                    _startupServiceController?.StopAllServicesAsync(
                        TimeSpan.FromMinutes(1), cancellationTokenSource.Token).Wait(cancellationTokenSource.Token);
                });
            }
            // Profiling stops outside the profiled task so the Stop task's own timing has closed
            // first.
            ExecuteAndLogError(() => ProfilerController.Stop(_getAppTime));
        }
        finally
        {
            // The "stopped" line prints even if something outside the wrappers throws.
            ConsoleWriter.Info(@"ManicTime Server " + SystemInfo.Current.ApplicationVersionString + " stopped.");
        }
    }

    /// <summary>
    /// Catches and logs every exception, so callers never see a failure from the action.
    /// </summary>
    private void ExecuteAndLogError(Action action)
    {
        try
        {
            action();
        }
        catch (Exception exception)
        {
            ApplicationLog.WriteError(exception);
        }
    }

    public string? Initialize<TStartup>(ServerStartupArguments startupArguments, Assembly[] additionalControllerAssemblies,
        bool start) where TStartup : class
    {
        // _serviceProvider is set only after Configure succeeds, so a failed configuration leaves
        // it null and a later call is not blocked.
        if (_serviceProvider != null)
        {
            throw new InvalidOperationException("Already initialized.");
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            WindowsServiceHelper.Initialize(_appSettings);
        }

        FileServer.Initialize(_appSettings);

        // One snapshot is read and used both for the directories and for the logging in the
        // finally block.
        var appSettingsSnapshot = _appSettings.GetSnapshot();
        EnsureDirectoryExists(appSettingsSnapshot.DataDir());
        EnsureDirectoryExists(appSettingsSnapshot.LogsDir());

        try
        {
            Console.WriteLine($@"ManicTime Server {SystemInfo.Current.ApplicationVersionString} started.");
            // These defaults are set before the container is configured.
            StorageConfigurationStartupService.DefaultProviderName = "SQLite";
            ScreenshotStorageConfigurationService.DefaultProviderName = "LocalDisk";

            _serviceProvider = AutofacConfiguratorFactory.Create(_appSettings, startupArguments, _runtimeContext)
                .Configure();
            _webHost = _serviceProvider.GetRequiredService<IWebHost>();
            _startupServiceController = _serviceProvider.GetRequiredService<StartupServiceController>();
            _webHost.Initialize<TStartup>(additionalControllerAssemblies, _fileLoggerWriter);
            // The URL is returned only when start is true and Start() reports success; for
            // example, start false gives null without starting the host.
            return start && _webHost.Start() ? _webHost.Url : null;
        }
        finally
        {
            // These lines run whether configuration succeeded or threw, so the log records the
            // environment even for a failed start.
            ApplicationLog.WriteInfo("Interactive: " + Environment.UserInteractive);
            ApplicationLog.WriteInfo("Host environment type: " + HostEnvironment.Type);
            var minActivityDate = appSettingsSnapshot.MinActivityDate();
            if (minActivityDate.HasValue)
            {
                // The invariant culture keeps the date in the same format whatever the machine's
                // locale.
                ApplicationLog.WriteInfo(@"Minimum activity date: {0}", minActivityDate.Value.ToString(@"yyyy-MM-dd", CultureInfo.InvariantCulture));
            }
        }
    }

    /// <summary>
    /// Starts the server as the Windows service does.
    /// </summary>
    public void Start(CancellationToken cancellationToken)
    {
        // Checks cancellation only once, before initializing; it is not passed further into
        // Initialize.
        cancellationToken.ThrowIfCancellationRequested();
        // Always starts the host and passes the process's own command-line arguments.
        Initialize<Startup>(new ServerStartupArguments(Environment.GetCommandLineArgs()), Array.Empty<Assembly>(), start: true);
    }

    public void Shutdown()
    {
        // Only writes the stop entry to the log; it does not stop the host.
        ApplicationLog.WriteInfo(new ApplicationStopLogEntry());
    }

    private static void EnsureDirectoryExists(string path)
    {
        if (!Directory.Exists(path))
        {
            Console.WriteLine(@"Creating directory: {0}", path);
            Directory.CreateDirectory(path);
        }
    }
}
