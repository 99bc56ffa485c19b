/*
 * Appends each event as one JSON line, with enum kinds written as names and null fields left out,
 * so a line contains text such as "Kind":"Downloaded".
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using BucketWatch.Core.Config;
using Serilog;

namespace BucketWatch.Core.Engine;

/// <summary>What the watches did, one JSON line per event in the data folder's activity file.</summary>
public sealed class ActivityLog
{
    /// <summary>
    /// Static, so appends from every ActivityLog in the process are serialised and their lines do
    /// not interleave.
    /// </summary>
    private static readonly object FileLock = new();
    private static readonly JsonSerializerOptions LineJson = new()
    {
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
    public void Add(ActivityEvent e)
    {
        var line = JsonSerializer.Serialize(e, LineJson) + "\n";
        try
        {
            lock (FileLock) File.AppendAllText(Paths.ActivityFile, line);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warning("The activity log could not be written ({Error})", ex.Message);
        }
    }
}

public sealed class ActivityEvent
{
    public DateTime TimeUtc { get; init; }
    public string Watch { get; init; } = "";
    public ActivityKind Kind { get; init; }
    public string? Key { get; init; }
    public long Bytes { get; init; }
    public string Message { get; init; } = "";
}

public enum ActivityKind { Info, Gap, DownloadFailed, Downloaded, ProcessOk, ProcessFailed, SourceChanged, SourceChangeFailed }
