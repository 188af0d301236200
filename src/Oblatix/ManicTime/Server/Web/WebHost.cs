using System.Reflection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server.Web;

public interface IWebHost
{
    string Url { get; }
    void Initialize<TStartup>(Assembly[] additionalControllerAssemblies, FileLoggerWriter fileLoggerWriter) where TStartup : class;
    bool Start();
    void Stop(string reason);
}

/// <summary>
/// Kestrel on the configured URL, with the container as its service provider: the web host's own
/// services live in a child lifetime scope, so controllers get the container's singletons.
/// </summary>
public class WebHost(ILifetimeScope lifetimeScope, GlobalAppSettings globalAppSettings, StartupServiceController startupServiceController)
    : IWebHost, IDisposable
{
    private IHost? _host;

    /// <summary>
    /// Read once at construction; "Url" defaults to loopback port 8080.
    /// </summary>
    public string Url { get; } = globalAppSettings.GetSnapshot().Get<string?>("Url") ?? "http://127.0.0.1:8080";

    /// <summary>
    /// Valid only between Initialize and Dispose; outside that window _host is null and this
    /// throws.
    /// </summary>
    public IServiceProvider Services => _host!.Services;

    public void Initialize<TStartup>(Assembly[] additionalControllerAssemblies, FileLoggerWriter fileLoggerWriter) where TStartup : class
    {
        _host = new HostBuilder()
            .UseServiceProviderFactory(new AutofacChildLifetimeScopeServiceProviderFactory(lifetimeScope))
            .ConfigureLogging(logging => logging.AddProvider(fileLoggerWriter))
            .ConfigureWebHost(webHost => webHost
                .UseKestrel()
                .UseUrls(Url)
                .ConfigureServices(services => services.AddMvc().ConfigureApplicationPartManager(manager =>
                {
                    // Each extra assembly becomes an application part, so MVC finds its
                    // controllers too.
                    foreach (var assembly in additionalControllerAssemblies)
                    {
                        manager.ApplicationParts.Add(new Microsoft.AspNetCore.Mvc.ApplicationParts.AssemblyPart(assembly));
                    }
                }))
                .UseStartup<TStartup>())
            .Build();
    }

    /// <summary>
    /// Startup services start only after Kestrel is running. The call blocks until they have all
    /// started.
    /// </summary>
    public bool Start()
    {
        _host!.Start();
        startupServiceController.StartAllServicesAsync(CancellationToken.None).GetAwaiter().GetResult();
        return true;
    }

    public void Stop(string reason)
    {
        ApplicationLog.WriteInfo("Stopping server (" + reason + ")...");
        // Does nothing if Initialize never ran. Stopping does not dispose the host.
        _host?.StopAsync().GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        _host?.Dispose();
        _host = null;
    }
}

/// <summary>
/// Static files are served from the folder "wwwroot" in the data folder, when it exists.
/// </summary>
public static class FileServer
{
    public static string? RootPath { get; private set; }

    public static void Initialize(GlobalAppSettings appSettings)
    {
        // DataDir returns a full path, so RootPath is absolute.
        RootPath = Path.Combine(appSettings.GetSnapshot().DataDir(), "wwwroot");
    }
}
