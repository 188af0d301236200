/*
 * Runs WebHostController as a Windows service. OnStart hands startup to a background task and
 * returns at once. OnStop cancels the token and stops the controller. A failure on either path is
 * logged and not rethrown.
 */
using System;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Host.WindowsService;
using Oblatix.ManicTime.Shared.Logging;

namespace Server.Shell;

[SupportedOSPlatform("windows")]
public class WebHostService : ServiceBase
{
    private readonly WebHostController _webHostController;
    private readonly CancellationTokenSource _cancellationTokenSource = new();

    public WebHostService(WebHostController webHostController)
    {
        _webHostController = webHostController;
        ServiceName = WindowsServiceHelper.ServiceName;
    }

    protected override void OnStart(string[] args)
    {
        // Startup runs on the thread pool so OnStart can return at once, while the host may still
        // be initializing.
        Task.Run(() =>
        {
            try
            {
                _webHostController.Start(_cancellationTokenSource.Token);
            }
            catch (Exception exception)
            {
                LogError(exception);
                // If startup fails, Stop() stops the service, which leads to OnStop and the
                // controller's teardown.
                Stop();
            }
        });
    }

    protected override void OnStop()
    {
        try
        {
            // Cancelling first makes a Start that has not yet reached its token check throw
            // instead of initializing.
            _cancellationTokenSource.Cancel();
            _webHostController.Stop(@"Windows service stop command received");
        }
        catch (Exception exception)
        {
            LogError(exception);
        }
    }

    /// <summary>
    /// Swallows logging failures so that error handling itself never throws out of the service
    /// callbacks.
    /// </summary>
    private void LogError(Exception exception)
    {
        try
        {
            ApplicationLog.WriteError(exception);
        }
        catch (Exception)
        {
            // Ignored
        }
    }
}
