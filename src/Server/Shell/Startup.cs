/*
 * Configures the web host. Services include MVC with Newtonsoft JSON, data protection backed by
 * whatever IXmlRepository the container holds, Application Insights with its automatic modules
 * turned off, sampling settings from the app settings, header authentication and authorization.
 * The request pipeline runs telemetry, then optional static files, then routing, authentication,
 * UI request authentication and authorization, and finally the controller and UI endpoints.
 */
using Microsoft.ApplicationInsights.AspNetCore.Extensions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared.AppSettings;
using Server.Stubs;

namespace Server.Shell;

public class Startup
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddMvc().AddNewtonsoftJson();
        services.AddDataProtection();
        // The repository is resolved when the key options are built, so an IXmlRepository must be
        // registered elsewhere.
        services.AddSingleton<IConfigureOptions<KeyManagementOptions>>(provider =>
            new ConfigureOptions<KeyManagementOptions>(options => options.XmlRepository = provider.GetRequiredService<IXmlRepository>()));
        services.AddApplicationInsightsTelemetry(new ApplicationInsightsServiceOptions
        {
            EnableAdaptiveSampling = false,
            EnableHeartbeat = false,
            EnableQuickPulseMetricStream = false,
            EnableAzureInstanceMetadataTelemetryModule = false,
            EnableAppServicesHeartbeatTelemetryModule = false
        });
        // This reads the "AppInsightsSamplingSettings" entry and falls back to a default instance
        // when it is missing.
        services.AddSingleton<IOptions<AppInsightsSamplingSettings>>(provider => Options.Create(
            provider.GetRequiredService<GlobalAppSettings>().GetSnapshot().Get<AppInsightsSamplingSettings?>("AppInsightsSamplingSettings")
            ?? new AppInsightsSamplingSettings()));
        services.AddHeaderAuthentication();
        services.AddAuthorization();
    }

    public void Configure(IApplicationBuilder app)
    {
        app.ConfigureAppInsights();
        // Static files are served only if the root folder exists at startup.
        if (Directory.Exists(FileServer.RootPath))
        {
            app.UseFileServer(new FileServerOptions { FileProvider = new PhysicalFileProvider(FileServer.RootPath) });
        }
        // Routing must come before authentication and authorization so that they see the chosen
        // endpoint. The UI request middleware sits after authentication, so a signed-in user is
        // already known.
        app.UseRouting();
        app.UseAuthentication();
        app.UseUiRequestsAuthentication();
        app.UseAuthorization();
        app.UseEndpoints(endpoints =>
        {
            endpoints.MapControllers();
            endpoints.MapUiRequests();
        });
    }
}
