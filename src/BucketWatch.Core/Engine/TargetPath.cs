using BucketWatch.Core.Config;
using BucketWatch.Core.Sources;

namespace BucketWatch.Core.Engine;

/// <summary>Where a file goes in the target folder.</summary>
public static class TargetPath
{
    private static readonly char[] Invalid = Path.GetInvalidFileNameChars();

    /// <summary>The local path: the key below the prefix when subfolders are kept, else the name. A key
    /// that would leave the target folder or that the file system cannot hold gives the problem and null.</summary>
    public static string? Resolve(WatchConfig w, RemoteObject obj, out string? problem)
    {
        problem = null;
        var prefix = w.EffectivePrefix;
        var relative = !w.KeepSubfolders ? obj.Name
            : prefix.Length > 0 && obj.Key.StartsWith(prefix, StringComparison.Ordinal) ? obj.Key[prefix.Length..] : obj.Key;
        var parts = relative.Split('/').Where(p => p.Length > 0).ToArray();
        if (parts.Length == 0 || parts.Any(p => p.IndexOfAny(Invalid) >= 0))
        {
            problem = $"'{obj.Key}' is not a file name this computer can hold, so it is not downloaded.";
            return null;
        }
        try
        {
            var root = Path.GetFullPath(w.TargetFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(Path.Combine([root, .. parts]));
            if (parts.Any(p => p is "." or "..") || !full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                problem = $"'{obj.Key}' would be saved outside the target folder, so it is not downloaded.";
                return null;
            }
            return full;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            problem = $"'{obj.Key}' cannot be saved in the target folder ({ex.Message}).";
            return null;
        }
    }
}
