/*
 * Lists, downloads, deletes and moves blobs in one container, mapping each blob to a RemoteObject
 * with its key, size, unquoted ETag and UTC last-modified time. The SAS token is appended to the
 * container URL as its query, so every call the container client makes carries it.
 */
using System.Runtime.CompilerServices;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;

namespace BucketWatch.Core.Sources;

/// <summary>An Azure Blob Storage container, reached with its URL and a SAS token.</summary>
public sealed class AzureBlobSource : IObjectSource
{
    private readonly BlobContainerClient _container;

    /// <summary>
    /// Trailing slashes on the URL and a leading question mark on the token are dropped, so either
    /// pasted form ends up with exactly one '?'.
    /// </summary>
    public AzureBlobSource(string containerUrl, string sasToken) =>
        _container = new BlobContainerClient(new Uri(containerUrl.Trim().TrimEnd('/') + "?" + sasToken.Trim().TrimStart('?')));

    /// <summary>Splits a pasted SAS URL ("https://acct.blob.core.windows.net/c?sv=...&amp;sig=...")
    /// into the container URL and the token.</summary>
    public static bool TrySplitSasUrl(string url, out string container, out string token)
    {
        var q = url.Trim().IndexOf('?');
        container = q > 0 ? url.Trim()[..q].TrimEnd('/') : url.Trim();
        token = q > 0 ? url.Trim()[(q + 1)..] : "";
        // A URL with no '?', or one that starts with '?', returns false. So does a query without
        // sig= or a container part that is not an absolute URI.
        return q > 0 && token.Contains("sig=") && Uri.TryCreate(container, UriKind.Absolute, out _);
    }

    public async IAsyncEnumerable<RemoteObject> ListAsync(string prefix, [EnumeratorCancellation] CancellationToken ct)
    {
        // An empty prefix is passed as null, which lists the whole container.
        await foreach (var blob in _container.GetBlobsAsync(BlobTraits.None, BlobStates.None,
            string.IsNullOrEmpty(prefix) ? null : prefix, ct).ConfigureAwait(false))
        {
            // A missing length becomes 0 and a missing time becomes DateTimeOffset.MinValue.
            yield return new RemoteObject(blob.Name, blob.Properties.ContentLength ?? 0,
                blob.Properties.ETag?.ToString().Trim('"') ?? "",
                (blob.Properties.LastModified ?? DateTimeOffset.MinValue).UtcDateTime);
        }
    }

    public async Task<RemoteDownload> OpenReadAsync(RemoteObject obj, CancellationToken ct)
    {
        var result = (await _container.GetBlobClient(obj.Key).DownloadStreamingAsync(cancellationToken: ct).ConfigureAwait(false)).Value;
        // The MD5 is passed on only when it is exactly 16 bytes; otherwise ExpectedMd5 is null.
        return new RemoteDownload
        {
            Content = result.Content,
            Length = result.Details.ContentLength,
            ExpectedMd5 = result.Details.BlobContentHash is { Length: 16 } md5 ? md5 : null,
        };
    }

    public Task DeleteAsync(RemoteObject obj, CancellationToken ct) =>
        _container.GetBlobClient(obj.Key).DeleteAsync(cancellationToken: ct);

    /// <summary>Blob storage has no rename: copy to the new name, then delete the original.</summary>
    public async Task MoveAsync(RemoteObject obj, string newKey, CancellationToken ct)
    {
        var source = _container.GetBlobClient(obj.Key);
        var copy = await _container.GetBlobClient(newKey).StartCopyFromUriAsync(source.Uri, cancellationToken: ct).ConfigureAwait(false);
        // Waiting for the copy before deleting keeps the original if the copy fails or is
        // cancelled.
        await copy.WaitForCompletionAsync(ct).ConfigureAwait(false);
        await source.DeleteAsync(cancellationToken: ct).ConfigureAwait(false);
    }
}
