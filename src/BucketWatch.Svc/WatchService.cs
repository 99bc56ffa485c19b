/*
 * Runs the watch engine inside the host for as long as the service runs, initializing the license
 * state and logging start and stop around it. A cancellation while the host is stopping is treated
 * as a normal end. Any other failure is logged as fatal and rethrown to the host.
 */
using BucketWatch.Core.Engine;
using BucketWatch.Core.Licensing;
using BucketWatch.Core.Logging;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace BucketWatch.Svc;

/// <summary>
/// The Windows service - runs the watch engine over the configured storage while the service is running.
/// </summary>
internal sealed class WatchService : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            AppLicense.Initialize();
            var version = AutoTicketLogging.CurrentVersion();

            Log.Information("BucketWatch service {Version} started. License: {License}", version, AppLicense.StatusText());

            // Passing stoppingToken ties the engine's run to the host's lifetime. The "stopped"
            // line below is logged only when RunAsync returns without throwing.
            var engine = new WatchEngine(new AppLicenseGate(), version);
            await engine.RunAsync(stoppingToken).ConfigureAwait(false);
            Log.Information("BucketWatch service stopped");
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // normal stop
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Service.Engine stopped unexpectedly");
            throw;
        }
    }
}
