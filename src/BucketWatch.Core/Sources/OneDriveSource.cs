using System.Runtime.CompilerServices;
using BucketWatch.Core.OAuth;

namespace BucketWatch.Core.Sources;

public sealed class OneDriveSource : IObjectSource, IDisposable
{
    public const string GraphRoot = "https://graph.microsoft.com/v1.0";

    private readonly ApiClient _api;
    private readonly string _graph;
    private readonly string _site;
    private readonly string _library;
    private string? _drive;

    public OneDriveSource(ApiClient api, string siteUrl, string library,
        string? graphRoot = null)
    {
        _api = api;
        _site = siteUrl.Trim();
        _library = library.Trim();
        _graph = (graphRoot ?? GraphRoot).TrimEnd('/');
    }

    public bool CanChange => false;

    /// <summary>
    /// The ApiClient passed in is disposed with this source.
    /// </summary>
    public void Dispose() => _api.Dispose();

    public async IAsyncEnumerable<RemoteObject> ListAsync(string? prefix,
        [EnumeratorCancellation] CancellationToken ct)
    {
        var drive = await ResolveDriveAsync(ct).ConfigureAwait(false);
        // For example, "/Docs/" becomes "Docs". Null, "" and "/" all list the drive root.
        var folder = (prefix ?? "").Trim('/');
        // Each segment is escaped separately. For example, "My Docs/a#b" becomes
        // "My%20Docs/a%23b".
        var path = folder.Length == 0
            ? $"{drive}/root/children"
            : $"{drive}/root:/{EscapePath(folder)}:/children";
        var found = new List<RemoteObject>();
        // The note covers only the latest listing, because the skipped folders are cleared at the
        // start of each call. The whole tree is walked before the first item is yielded, so
        // ListingNote is already complete when enumeration starts.
        _skipped.Clear();
        await WalkAsync(drive, path, folder, 0, found, ct).ConfigureAwait(false);
        foreach (var obj in found) yield return obj;
    }

    // Folders that could not be listed, such as folders shared with this
    // account from another account; they are noted instead of listed.
    private readonly List<string> _skipped = new();
    public string? ListingNote => _skipped.Count == 0 ? null
        : $"{_skipped.Count} shared or unreachable folder(s) were skipped, "
        + $"for example '{_skipped[0]}'. Folders shared with you from "
        + "another account are not followed; add the folder to your own "
        + "OneDrive to receive its files.";

    private const int MaxDepth = 32;

    private async Task WalkAsync(string drive, string childrenPath, string folderKey,
        int depth, List<RemoteObject> into, CancellationToken ct)
    {
        // The root is depth 0, so folders up to depth 32 are walked. Anything deeper is dropped
        // silently and is not added to the skipped folders.
        if (depth > MaxDepth) return;
        // For example, "/me/drive/root/children" becomes
        // ".../me/drive/root/children?$select=...&$top=200". An existing query gets "&" instead of
        // "?".
        var path = _graph + childrenPath
            + (childrenPath.Contains('?') ? "&" : "?")
            + "$select=id,name,size,eTag,cTag,lastModifiedDateTime,file,folder&$top=200";
        while (path != null)
        {
            string body;
            try
            {
                // The per-page local fixes this page's URL for the request factory, since path is
                // reassigned below.
                var url = path;
                body = await _api.GetStringAsync(
                    () => new HttpRequestMessage(HttpMethod.Get, url), ct)
                    .ConfigureAwait(false);
            }
            catch (IOException ex) when (ex.Message.Contains("404") && depth == 0)
            {
                throw new IOException(
                    $"The folder '{folderKey}' was not found in this drive.", ex);
            }
            catch (IOException ex) when (depth > 0
                && (ex.Message.Contains("404") || ex.Message.Contains("403")))
            {
                // A subfolder that cannot be enumerated is noted rather than
                // failing the whole listing.
                _skipped.Add(folderKey);
                // Paging stops for this folder only. Items from pages already read stay in the
                // result.
                break;
            }
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            foreach (var item in doc.RootElement.GetProperty("value").EnumerateArray())
            {
                var name = item.GetProperty("name").GetString() ?? "";
                // Keys include the prefix. For example, prefix "Docs" and name "a.txt" give
                // "Docs/a.txt".
                var itemKey = folderKey.Length == 0 ? name : folderKey + "/" + name;
                var id = item.GetProperty("id").GetString() ?? "";
                // A shared item appears with a remoteItem facet; it is recorded
                // rather than followed.
                if (item.TryGetProperty("remoteItem", out _))
                {
                    // Shared items are skipped at every depth, including the top level, and are
                    // never walked.
                    _skipped.Add(itemKey);
                    continue;
                }
                if (item.TryGetProperty("folder", out _))
                {
                    await WalkAsync(drive, $"{drive}/items/{id}/children",
                        itemKey, depth + 1, into, ct).ConfigureAwait(false);
                    continue;
                }
                if (!item.TryGetProperty("file", out _)) continue;

                // A missing or non-integer size becomes 0.
                var size = item.TryGetProperty("size", out var sz) && sz.TryGetInt64(out var n)
                    ? n : 0L;
                // cTag is preferred as the version fingerprint; eTag is the fallback.
                var version = item.TryGetProperty("cTag", out var ctag) ? ctag.GetString() : null;
                if (version is not { Length: > 0 })
                    version = item.TryGetProperty("eTag", out var etag) ? etag.GetString() : null;
                // With neither tag present, the version is the empty string.
                version ??= "";
                // A missing or unparsable date becomes DateTime.MinValue.
                var modified = item.TryGetProperty("lastModifiedDateTime", out var mod)
                    && mod.TryGetDateTime(out var dt)
                    ? dt.ToUniversalTime() : DateTime.MinValue;
                into.Add(new RemoteObject(itemKey, size, version, modified) { Id = id });
            }

            // Only the first page gets the _graph prefix. A nextLink is used as returned, with its
            // query intact.
            path = doc.RootElement.TryGetProperty("@odata.nextLink", out var next)
                ? next.GetString() : null;
        }
    }

    public async Task<RemoteDownload> OpenReadAsync(RemoteObject obj, CancellationToken ct)
    {
        var drive = await ResolveDriveAsync(ct).ConfigureAwait(false);
        var id = obj.Id ?? throw new InvalidOperationException("The item id is missing.");
        // HttpCompletionOption.ResponseHeadersRead keeps the body on the wire so
        // it can be read as a stream.
        var resp = await _api.SendAsync(
            () => new HttpRequestMessage(HttpMethod.Get, $"{_graph}{drive}/items/{id}/content"),
            ct, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        try
        {
            if (!resp.IsSuccessStatusCode)
                throw _api.Failure(resp.StatusCode,
                    await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));

            var content = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            // The stream takes ownership of the response, and disposing it disposes the response.
            return new RemoteDownload
            {
                Content = new OwnedStream(content, resp),
                Length = resp.Content.Headers.ContentLength
            };
        }
        catch
        {
            resp.Dispose();
            throw;
        }
    }

    public Task DeleteAsync(RemoteObject obj, CancellationToken ct) =>
        throw new NotSupportedException("OneDrive is connected read-only.");

    public Task MoveAsync(RemoteObject obj, string newKey, CancellationToken ct) =>
        throw new NotSupportedException("OneDrive is connected read-only.");

    // Either a chosen SharePoint library or the root of the user's own drive.
    private async Task<string> ResolveDriveAsync(CancellationToken ct)
    {
        // Only a resolved drive is cached, so a failed resolution is retried on the next call.
        if (_drive != null) return _drive;
        // No site means the signed-in user's own drive.
        if (_site.Length == 0)
            return _drive = "/me/drive";
        if (!Uri.TryCreate(_site, UriKind.Absolute, out var url)
            || url.Scheme != Uri.UriSchemeHttps)
            throw new IOException(
                "The SharePoint site address must look like https://contoso.sharepoint.com/sites/Team.");
        var serverRelative = url.AbsolutePath.TrimEnd('/');
        var siteCall = _graph + "/sites/" + url.Host
            + (serverRelative.Length > 0 ? ":" + serverRelative : "");
        var siteBody = await _api.GetStringAsync(
            () => new HttpRequestMessage(HttpMethod.Get, siteCall), ct)
            .ConfigureAwait(false);
        using var site = System.Text.Json.JsonDocument.Parse(siteBody);
        var siteId = site.RootElement.GetProperty("id").GetString();
        var driveCall = _graph + "/sites/" + siteId + "/drives";
        var driveBody = await _api.GetStringAsync(
            () => new HttpRequestMessage(HttpMethod.Get, driveCall), ct)
            .ConfigureAwait(false);
        using var drives = System.Text.Json.JsonDocument.Parse(driveBody);
        var all = drives.RootElement.GetProperty("value").EnumerateArray().ToList();
        // With no library name, the first drive whose driveType is documentLibrary is taken.
        // Otherwise names are matched case-insensitively.
        var found = _library.Length == 0
            ? all.FirstOrDefault(d => d.TryGetProperty("driveType", out var t)
                && t.GetString() == "documentLibrary")
            : all.FirstOrDefault(d => string.Equals(
                d.GetProperty("name").GetString(), _library, StringComparison.OrdinalIgnoreCase));
        // FirstOrDefault yields a default JsonElement, whose kind is Undefined, when nothing
        // matches.
        if (found.ValueKind != System.Text.Json.JsonValueKind.Object)
            throw new IOException(_library.Length > 0
                ? $"The library '{_library}' was not found on this SharePoint site (libraries: {string.Join(", ", all.Select(d => d.GetProperty("name").GetString()))})."
                : "This SharePoint site has no document library.");
        return _drive = "/drives/" + found.GetProperty("id").GetString();
    }

    // Escapes each path segment, keeping the separators.
    private static string EscapePath(string p) =>
        string.Join('/', p.Split('/').Select(Uri.EscapeDataString));

    // The account the token was issued for, for the "connected as" line.
    public static async Task<string> AccountAsync(ApiClient api,
        string? graphRoot = null, CancellationToken ct = default)
    {
        var body = await api.GetStringAsync(
            () => new HttpRequestMessage(HttpMethod.Get,
                (graphRoot ?? GraphRoot).TrimEnd('/')
                + "/me?$select=displayName,userPrincipalName,mail"), ct)
            .ConfigureAwait(false);
        using var doc = System.Text.Json.JsonDocument.Parse(body);
        var root = doc.RootElement;
        // The order of preference is userPrincipalName, then mail, then displayName. The result is
        // "" when none has a string value.
        return (root.TryGetProperty("userPrincipalName", out var upn) ? upn.GetString()
            : null)
            ?? (root.TryGetProperty("mail", out var mail) ? mail.GetString() : null)
            ?? (root.TryGetProperty("displayName", out var name) ? name.GetString() : null)
            ?? "";
    }
}

internal sealed class OwnedStream : Stream
{
    private readonly Stream _inner;
    private readonly IDisposable[] _owned;

    public OwnedStream(Stream inner, params IDisposable[] owned)
    {
        _inner = inner;
        _owned = owned;
    }

    public override bool CanRead => _inner.CanRead;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => _inner.Length;
    public override long Position { get => _inner.Position; set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override int Read(byte[] buffer, int offset, int count) => _inner.Read(buffer, offset, count);
#if !NETFRAMEWORK
    public override int Read(Span<byte> buffer) => _inner.Read(buffer);
    public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default) =>
        _inner.ReadAsync(buffer, ct);
#endif
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
        _inner.ReadAsync(buffer, offset, count, ct);
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _inner.Dispose();
            foreach (var o in _owned)
            {
                // Each owned object is disposed even if an earlier one throws. The inner stream is
                // disposed first.
                try { o.Dispose(); } catch { }
            }
        }
        base.Dispose(disposing);
    }
}
