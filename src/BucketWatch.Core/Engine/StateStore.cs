using System.Text.Json;
using System.Text.Json.Serialization;
using BucketWatch.Core.Config;

namespace BucketWatch.Core.Engine;

/// <summary>One watch's state file in the data folder's state folder.</summary>
public sealed class StateStore(string watchId)
{
    private readonly string _path = Path.Combine(Paths.StateDir, watchId + ".json");

    /// <summary>The saved state, or a fresh one for a watch that never ran.</summary>
    public WatchState Load() =>
        File.Exists(_path) ? JsonSerializer.Deserialize<WatchState>(File.ReadAllText(_path), Settings.Json) ?? new() : new();

    /// <summary>Written beside the file and moved over it, so an interrupted save leaves the old one whole.</summary>
    public void Save(WatchState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temp = _path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(state, Settings.Json));
        File.Move(temp, _path, overwrite: true);
    }
}

/// <summary>What a watch remembers between cycles and runs.</summary>
public sealed class WatchState
{
    /// <summary>True once the first listing was taken (and, starting from now, its files skipped).</summary>
    public bool Baselined { get; set; }
    public Dictionary<string, SeenEntry> Items { get; set; } = new(StringComparer.Ordinal);
    public DateTime? LastPollUtc { get; set; }
    public List<GapRecord> Gaps { get; set; } = [];
    public int PollFailures { get; set; }
    public string? LastError { get; set; }
    public DateTime? OutageStartUtc { get; set; }
    public DateTime? LastSuccessUtc { get; set; }
    public bool PollAlerted { get; set; }
}

/// <summary>One file the listing showed, and how far it got.</summary>
public sealed class SeenEntry
{
    public string Version { get; set; } = "";
    public SeenState State { get; set; }
    public long Size { get; set; }
    public bool ProcessDone { get; set; }
    public DateTime LastSeenUtc { get; set; }
    public int Attempts { get; set; }
    public string? LastError { get; set; }
    public DateTime? NextAttemptUtc { get; set; }
    public bool Alerted { get; set; }
    public string? LocalPath { get; set; }
    public DateTime? DownloadedUtc { get; set; }
}

public enum SeenState { Pending, Downloaded, Failed, Done, Skipped }

/// <summary>A stretch of time in which the watch could not see what happened at the source.</summary>
public sealed class GapRecord
{
    public DateTime FromUtc { get; set; }
    public DateTime ToUtc { get; set; }
    public string Reason { get; set; } = "";

    [JsonIgnore]
    public string Text => $"From {FromUtc:yyyy-MM-dd HH:mm} to {ToUtc:yyyy-MM-dd HH:mm} UTC: {Reason}";
}
