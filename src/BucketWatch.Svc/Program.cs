/*
 * Entry point: it either runs a command-line subcommand and exits, or sets up a daily file log and
 * hosts WatchService as a Windows service. The subcommand check comes first, so commands never
 * configure the file log. If creating the folders or the log fails with an IO or access error, the
 * service starts without a file log. The log is flushed on every exit from hosting.
 */
using BucketWatch.Core.Config;
using BucketWatch.Core.Logging;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace BucketWatch.Svc;

internal class Program
{
    /// <summary>The name under which the service is known to Windows - visible in the Services panel.</summary>
    private const string ServiceName = "BucketWatch";

    private static async Task<int> Main(string[] args)
    {
        // Extra subcommands: status and license handling on the command line.
        if (Cli.IsCommand(args))
        {
            return await Cli.RunAsync(args, Console.Out);
        }

        try
        {
            Paths.EnsureAll();
            // Files roll daily, each is capped at 0x40000000 bytes (1 GiB), and 14 files are kept.
            // AddAutoTicket receives this configuration together with the service name and version
            // before the logger is created.
            Log.Logger = AutoTicketLogging.AddAutoTicket(
                    new LoggerConfiguration()
                        .MinimumLevel.Information()
                        .WriteTo.Async(a => a.File(
                            Path.Combine(Paths.LogDir, "BucketWatch-svc-.log"),
                            rollingInterval: RollingInterval.Day,
                            fileSizeLimitBytes: 0x40000000,
                            retainedFileCountLimit: 14,
                            outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")),
                    "BucketWatch_Svc", AutoTicketLogging.CurrentVersion())
                .CreateLogger();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // No file log available - the service still runs without it
        }

        try
        {
            var builder = Host.CreateApplicationBuilder(args);
            builder.Services.AddWindowsService(o => o.ServiceName = ServiceName);
            builder.Services.AddHostedService<WatchService>();
            // RunAsync returns when the host stops. Any exception from building or running the
            // host is logged as fatal and gives exit code 1.
            await builder.Build().RunAsync();
            return 0;
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Service.Host stopped unexpectedly");
            return 1;
        }
        finally
        {
            // Flushing here lets entries still queued in the asynchronous file writer reach the
            // log before the process exits, on both the normal and the failing path.
            await Log.CloseAndFlushAsync();
        }
    }
}
