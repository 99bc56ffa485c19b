/*
 * Decides whether a local path lies inside a cloud drive's own sync folder. Candidate folders come
 * per kind from environment variables, the user profile or Dropbox's info.json. Normalised full
 * paths are compared without regard to case.
 */
using System.Text.Json;
using BucketWatch.Core.Config;

namespace BucketWatch.Core;

/// <summary>The local folders the cloud drives' own sync programs keep on this computer.</summary>
public static class SyncFolders
{
    /// <summary>True when <paramref name="path"/> lies inside the folder this computer syncs with
    /// <paramref name="kind"/>; false for the kinds without one.</summary>
    public static bool IsInsideSyncFolder(string path, SourceKind kind)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        // Trailing separators are trimmed on both sides, so a folder given with or without one
        // compares equal.
        var full = Path.GetFullPath(path.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return Folders(kind).Where(f => !string.IsNullOrWhiteSpace(f))
            .Select(f => Path.GetFullPath(f).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
            .Any(f => f.Length > 0 && (full.Equals(f, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(f + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)));
    }

    private static IEnumerable<string?> Folders(SourceKind kind)
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Unset OneDrive variables give null, and the caller's whitespace check drops them.
        return kind switch
        {
            SourceKind.OneDrive => new[] { "OneDrive", "OneDriveCommercial", "OneDriveConsumer" }.Select(Environment.GetEnvironmentVariable),
            SourceKind.Dropbox => DropboxFolders(),
            SourceKind.GoogleDrive => [Path.Combine(profile, "Google Drive"), Path.Combine(profile, "My Drive")],
            _ => [],
        };
    }

    /// <summary>The personal and business paths in Dropbox's info.json.</summary>
    private static IEnumerable<string?> DropboxFolders()
    {
        // Both roaming and local application data are searched, and every path found is returned,
        // duplicates included.
        foreach (var root in new[] { Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData })
        {
            var info = Path.Combine(Environment.GetFolderPath(root), "Dropbox", "info.json");
            if (!File.Exists(info)) continue;
            JsonDocument doc;
            // An unreadable or malformed info.json is skipped rather than failing the check.
            try { doc = JsonDocument.Parse(File.ReadAllText(info)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { continue; }
            using (doc)
                foreach (var account in new[] { "personal", "business" })
                    if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty(account, out var a)
                        && a.ValueKind == JsonValueKind.Object && a.TryGetProperty("path", out var p) && p.ValueKind == JsonValueKind.String)
                        yield return p.GetString();
        }
    }
}
