/*
 * Holds one SFTP directory entry and the settings for an SSH connection. The connection record
 * supplies its own PrintMembers, so its ToString prints "***" in place of Secret and Passphrase
 * values.
 */
using System.Text;

namespace BucketWatch.Core.Sources;

/// <summary>
/// One SFTP directory entry.
/// </summary>
public sealed record SftpEntry(string Name, string FullPath, bool IsDirectory, bool IsFile,
                               long Size, DateTime ModifiedUtc);

/// <summary>
/// Fields for an SSH/SFTP connection.
/// </summary>
public sealed record SftpConnectionInfo(string Host, int Port, string User, string HostKeyPin,
                                        string? Secret, string? Passphrase)
{
    /// <summary>
    /// The record's ToString calls this, and returning true means members were written. A null
    /// Secret or Passphrase shows as empty, while any non-null value, even an empty string, shows
    /// as "***".
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Host = ");
        builder.Append(Host);
        builder.Append(", Port = ");
        builder.Append(Port.ToString());
        builder.Append(", User = ");
        builder.Append(User);
        builder.Append(", HostKeyPin = ");
        builder.Append(HostKeyPin);
        builder.Append(", Secret = ");
        builder.Append(Secret is null ? null : "***");
        builder.Append(", Passphrase = ");
        builder.Append(Passphrase is null ? null : "***");
        return true;
    }
}
