/*
 * Resolves every file and folder the program keeps under one data folder. Each property is
 * computed on every access, so setting BUCKETWATCH_DATA at run time moves all of them at once.
 */
namespace BucketWatch.Core.Config;

/// <summary>The one data folder the service and the window share: BUCKETWATCH_DATA when set,
/// else CommonApplicationData/BucketWatch.</summary>
public static class Paths
{
    public static string DataDir =>
        Environment.GetEnvironmentVariable("BUCKETWATCH_DATA") is { Length: > 0 } dir
            ? dir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BucketWatch");

    public static string LogDir => Path.Combine(DataDir, "logs");
    public static string StateDir => Path.Combine(DataDir, "state");
    public static string TicketDir => Path.Combine(DataDir, "tickets");
    public static string SettingsFile => Path.Combine(DataDir, "settings.json");
    public static string StatusFile => Path.Combine(DataDir, "status.json");
    public static string ActivityFile => Path.Combine(DataDir, "activity.jsonl");
    public static string SecretsFile => Path.Combine(DataDir, "secrets.json");
    public static string TokensFile => Path.Combine(DataDir, "signins.json");
    public static string LicenseFile => Path.Combine(DataDir, "license.json");

    /// <summary>
    /// Creates only the data, logs and state folders; CreateDirectory leaves existing folders
    /// alone, so repeated calls are harmless.
    /// </summary>
    public static void EnsureAll()
    {
        Directory.CreateDirectory(DataDir);
        Directory.CreateDirectory(LogDir);
        Directory.CreateDirectory(StateDir);
    }
}
