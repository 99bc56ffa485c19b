namespace BucketWatch.Core.Sources;

/// <summary>One object as the listing saw it.</summary>
public sealed record RemoteObject(string Key, long Size, string ETag, DateTime ModifiedUtc)
{
    /// <summary>Used to read the object where the service addresses it by id rather than by key.</summary>
    public string? Id { get; init; }
    /// <summary>
    /// A change to the ETag, the size or the modified time makes this a new version.
    /// </summary>
    public string Version => $"{ETag}|{Size}|{ModifiedUtc:O}";
    /// <summary>
    /// For example, "a/b/c.txt" gives "c.txt". A key with no slash is returned whole.
    /// </summary>
    public string Name => Key.Contains('/') ? Key[(Key.LastIndexOf('/') + 1)..] : Key;
}

/// <summary>
/// A read in flight. Disposing it releases the content stream and what it holds.
/// </summary>
public sealed class RemoteDownload : IAsyncDisposable
{
    public required Stream Content { get; init; }
    public long? Length { get; init; }
    /// <summary>Present only where the service gave an MD5 to check the bytes against.</summary>
    public byte[]? ExpectedMd5 { get; init; }

    /// <summary>
    /// Only Content is disposed, so whatever the download holds has to be owned by that stream.
    /// </summary>
    public ValueTask DisposeAsync() => Content.DisposeAsync();
}

public interface IObjectSource
{
    IAsyncEnumerable<RemoteObject> ListAsync(string prefix, CancellationToken ct);
    Task<RemoteDownload> OpenReadAsync(RemoteObject obj, CancellationToken ct);
    Task DeleteAsync(RemoteObject obj, CancellationToken ct);
    Task MoveAsync(RemoteObject obj, string newKey, CancellationToken ct);

    /// <summary>
    /// False where the source is connected read-only and can neither delete nor move.
    /// </summary>
#if !NETFRAMEWORK
    bool CanChange => true;

    /// <summary>
    /// Whether the source's listing has to be checked for stability before it is trusted.
    /// </summary>
    bool NeedsStableListing => false;

    /// <summary>Something worth repeating on the page — e.g. Drive files that were skipped.</summary>
    string? ListingNote => null;
#endif
}
