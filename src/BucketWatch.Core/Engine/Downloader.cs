using System.Security.Cryptography;
using BucketWatch.Core.Sources;

namespace BucketWatch.Core.Engine;

/// <summary>Downloads into a temporary file in the target folder, checks it, then moves it into place.</summary>
public static class Downloader
{
    private const string TempPrefix = ".bucketwatch-";
    private const string TempSuffix = ".part";

    /// <summary>Removes the temporary files that interrupted downloads left behind. Only those untouched
    /// for an hour, so a download another watch is writing into the same folder is left alone.</summary>
    public static void CleanOrphans(string targetFolder, DateTime now)
    {
        if (!Directory.Exists(targetFolder)) return;
        foreach (var file in Directory.EnumerateFiles(targetFolder, TempPrefix + "*" + TempSuffix))
        {
            try
            {
                if (now - File.GetLastWriteTimeUtc(file) > TimeSpan.FromHours(1)) File.Delete(file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>The bytes written. The length and the source's MD5 (where it gives one) are checked
    /// before the file replaces what is at the path.</summary>
    public static async Task<long> DownloadAsync(IObjectSource source, RemoteObject obj, string path, string targetFolder, CancellationToken ct)
    {
        Directory.CreateDirectory(targetFolder);
        var temp = Path.Combine(targetFolder, TempPrefix + Guid.NewGuid().ToString("N") + TempSuffix);
        try
        {
            long length = 0;
            var download = await source.OpenReadAsync(obj, ct).ConfigureAwait(false);
            await using (download.ConfigureAwait(false))
            {
                using var md5 = MD5.Create();
                using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                {
                    var buffer = new byte[81920];
                    int read;
                    while ((read = await download.Content.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
                    {
                        md5.TransformBlock(buffer, 0, read, null, 0);
                        await file.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
                        length += read;
                    }
                    md5.TransformFinalBlock([], 0, 0);
                }
                if (download.Length is { } expected && expected != length)
                    throw new IOException($"The download ended after {length:N0} of {expected:N0} bytes.");
                if (download.ExpectedMd5 is { } sum && !sum.SequenceEqual(md5.Hash))
                    throw new IOException("The downloaded bytes do not match the MD5 checksum the source gave.");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.Move(temp, path, overwrite: true);
            return length;
        }
        finally
        {
            try { File.Delete(temp); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
