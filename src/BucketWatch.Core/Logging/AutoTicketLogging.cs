using System.Reflection;
using System.Text.Json;
using BucketWatch.Core.Config;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace BucketWatch.Core.Logging;

/// <summary>The running program's version, and a log sink that files each error as a ticket.</summary>
public static class AutoTicketLogging
{
    /// <summary>The entry program's informational version, without the "+commit" suffix.</summary>
    public static string CurrentVersion()
    {
        var assembly = Assembly.GetEntryAssembly() ?? typeof(AutoTicketLogging).Assembly;
        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString() ?? "0.0.0";
        var plus = version.IndexOf('+');
        return plus >= 0 ? version.Substring(0, plus) : version;
    }

    /// <summary>Adds a sink that writes each Error and Fatal event as a ticket file in Paths.TicketDir.</summary>
    public static LoggerConfiguration AddAutoTicket(LoggerConfiguration configuration, string app, string version) =>
        configuration.WriteTo.Sink(new TicketSink(app, version), LogEventLevel.Error);

    private sealed class TicketSink(string app, string version) : ILogEventSink
    {
        public void Emit(LogEvent logEvent)
        {
            Directory.CreateDirectory(Paths.TicketDir);
            var time = logEvent.Timestamp.UtcDateTime;
            var file = Path.Combine(Paths.TicketDir, $"ticket-{time:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid():N}.json");
            File.WriteAllText(file, JsonSerializer.Serialize(new
            {
                App = app,
                Version = version,
                TimeUtc = time,
                Level = logEvent.Level.ToString(),
                Message = logEvent.RenderMessage(),
                Exception = logEvent.Exception?.ToString(),
            }, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
