using System.Text.Json;
using System.Text.Json.Serialization;
using BucketWatch.Core.Alerts;

namespace BucketWatch.Core.Config;

/// <summary>The settings file: the watches, the alert settings and the license server's address.
/// The engine reads it; the window's start writes it.</summary>
public sealed class Settings
{
    public List<WatchConfig> Watches { get; set; } = [];
    public AlertSettings Alerts { get; set; } = new();
    public string LicenseServer { get; set; } = "https://www.vendor.example/license";

    internal static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>The settings in the file, or the defaults when there is none yet.</summary>
    public static Settings Load() =>
        File.Exists(Paths.SettingsFile) ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(Paths.SettingsFile), Json) ?? new() : new();

    public void Save()
    {
        Directory.CreateDirectory(Paths.DataDir);
        File.WriteAllText(Paths.SettingsFile, JsonSerializer.Serialize(this, Json));
    }
}
