namespace BucketWatch.Core.Sources;

/// <summary>One SFTP connection, as SftpSource uses it. Paths are absolute ("/in/a.txt").</summary>
public interface ISftpSession : IDisposable
{
    IReadOnlyList<SftpEntry> List(string folder);
    Stream OpenRead(string path);
    void Delete(string path);
    void Rename(string from, string to);
    void EnsureFolder(string folder);
}
