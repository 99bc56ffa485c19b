using Serilog;

namespace BucketWatch.Core.Alerts;

/// <summary>One alert about a watch, or the news that an earlier one is resolved (same Key).</summary>
public sealed class AlertMessage
{
    public string Key { get; init; } = "";
    public string Watch { get; init; } = "";
    public string Title { get; init; } = "";
    public string Body { get; init; } = "";
    public bool Resolved { get; init; }
    public DateTime TimeUtc { get; init; }
}

public sealed class AlertSettings
{
    /// <summary>How many failures in a row of one check or file raise an alert.</summary>
    public int AlertAfterFailures { get; set; } = 3;
}

public interface IAlertSink
{
    Task RaiseAsync(AlertMessage alert, CancellationToken ct);
}

/// <summary>The service's alerts: each one goes to the service log.</summary>
public sealed class LogAlertSink : IAlertSink
{
    public Task RaiseAsync(AlertMessage alert, CancellationToken ct)
    {
        if (alert.Resolved)
            Log.Information("Resolved: {Title} ({Body})", alert.Title, alert.Body);
        else
            Log.Warning("Alert: {Title}: {Body}", alert.Title, alert.Body);
        return Task.CompletedTask;
    }
}
