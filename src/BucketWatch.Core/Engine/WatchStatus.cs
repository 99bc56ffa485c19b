using System.Text.Json;
using BucketWatch.Core.Config;

namespace BucketWatch.Core.Engine;

public enum WatchRunState { Starting, Polling, Working, Watching, Error }

/// <summary>What one cycle did: files downloaded, files that failed, and whether the listing failed.</summary>
public readonly record struct CycleResult(int Downloaded, int Failed, bool Error);

/// <summary>One watch as the status file reports it.</summary>
public sealed class WatchStatus
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public WatchRunState State { get; set; }
    /// <summary>Set by the engine: why the watch is paused or not started; empty otherwise.</summary>
    public string StateText { get; set; } = "";
    public DateTime? LastPollUtc { get; set; }
    public DateTime? LastSuccessUtc { get; set; }
    public DateTime? NextPollUtc { get; set; }
    public string? LastError { get; set; }
    public int DownloadedSinceStart { get; set; }
    public int Open { get; set; }
    public List<string> RecentGaps { get; set; } = [];
}

/// <summary>What the running service last reported about itself.</summary>
public sealed class ServiceStatus
{
    public string Version { get; set; } = "";
    public DateTime HeartbeatUtc { get; set; }
    public bool LicenseOk { get; set; }
    public string LicenseText { get; set; } = "";
    public List<WatchStatus> Watches { get; set; } = [];
    public string? Notice { get; set; }
}

/// <summary>The status file the service writes with its heartbeat and the `status` command reads.</summary>
public static class StatusFile
{
    /// <summary>The service counts as running while its heartbeat is this recent.</summary>
    private static readonly TimeSpan AliveWithin = TimeSpan.FromMinutes(2);

    /// <summary>The last status, or null when none was written (or it cannot be read).</summary>
    public static ServiceStatus? Read()
    {
        try
        {
            return File.Exists(Paths.StatusFile) ? JsonSerializer.Deserialize<ServiceStatus>(File.ReadAllText(Paths.StatusFile), Settings.Json) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public static bool IsServiceAlive(ServiceStatus status, DateTime utcNow) => utcNow - status.HeartbeatUtc < AliveWithin;

    internal static void Write(ServiceStatus status)
    {
        var temp = Paths.StatusFile + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(status, Settings.Json));
        File.Move(temp, Paths.StatusFile, overwrite: true);
    }
}
