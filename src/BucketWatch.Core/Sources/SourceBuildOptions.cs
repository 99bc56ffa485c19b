using System.Net.Http;
using BucketWatch.Core.OAuth;

namespace BucketWatch.Core.Sources;

/// <summary>
/// Secrets of a Source kind as one object per kind, so a kind keeps exactly the members it
/// uses and no setter is shared between unrelated material.
/// </summary>
public sealed record SourceSecrets(
    string? Secret            = null,   // password / access key / sas / private key / OAuth client secret
    string? KeyId             = null,   // access key id, configuration number, key id
    string? Passphrase        = null,
    OAuthGrant? Grant         = null);

/// <summary>
/// The service endpoints, the OAuth grant persistence and the factory's own seam (SftpSession).
/// </summary>
public sealed class SourceBuildOptions
{
    /// <summary>
    /// Every member is init-only and nullable, so each may be left unset and none changes after
    /// construction.
    /// </summary>
    public HttpMessageHandler? Handler                             { get; init; }
    public Action<OAuthGrant>? PersistGrant                        { get; init; }
    public OAuthProvider? Provider                                 { get; init; }
    public string? GraphRoot                                       { get; init; }
    public string? DriveRoot                                       { get; init; }
    public string? DropboxApiRoot                                  { get; init; }
    public string? DropboxContentRoot                              { get; init; }
    /// <summary>
    /// The clock and the wait are passed as functions so that time and delays can be replaced
    /// without real waiting.
    /// </summary>
    public Func<DateTime>? Now                                     { get; init; }
    public Func<TimeSpan, CancellationToken, Task>? Delay          { get; init; }
    public Func<ISftpSession>? SftpSession                         { get; init; }   // injectable seam so tests drive the same path without a server
}
