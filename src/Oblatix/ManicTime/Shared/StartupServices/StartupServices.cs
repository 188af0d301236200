/*
 * Starts the registered startup services one after another, in order, logs each result and keeps
 * only those that succeed. Stopping walks the kept services in reverse start order under one
 * shared time limit, then forgets them.
 */
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.StartupServices;

public enum StartupServiceStartResult
{
    Success,
    Failed
}

public interface IStartupService
{
    Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken);
    Task StopAsync(CancellationToken cancellationToken);
}

public static class StorageConfigurationStartupService
{
    public static string DefaultProviderName { get; set; } = "";
}

/// <summary>
/// Starts every startup service when the host starts and stops the started ones again.
/// </summary>
public class StartupServiceController(IEnumerable<IStartupService> startupServices)
{
    private readonly List<IStartupService> _started = [];

    public async Task StartAllServicesAsync(CancellationToken cancellationToken)
    {
        foreach (var service in startupServices)
        {
            // An exception here ends the loop, so later services are not started.
            var result = await service.StartAsync(cancellationToken).ConfigureAwait(false);
            ApplicationLog.WriteInfo($"Startup service {service.GetType().Name}: {result}");
            if (result == StartupServiceStartResult.Success)
            {
                // A failed service is not stopped later.
                _started.Add(service);
            }
        }
    }

    public async Task StopAllServicesAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The timeout covers all stops together, not each one; it works only by cancelling the
        // token passed to the services.
        cts.CancelAfter(timeout);
        foreach (var service in Enumerable.Reverse(_started))
        {
            await service.StopAsync(cts.Token).ConfigureAwait(false);
        }
        _started.Clear();
    }
}
