using System.Text;
using System.Text.Json;
using BucketWatch.Core.OAuth;

namespace BucketWatch.Core.Sources;

/// <summary>
/// Google Drive. The data-loss problem is deletion: Drive has a trash, and after 30 days it
/// empties itself. So this source can never delete, and cannot be used as a destination.
///
/// Folders are ids, not paths. The prefix is resolved one folder at a time, and the tree below
/// it is walked folder by folder.
/// </summary>
public sealed class GoogleDriveSource : IObjectSource, IDisposable
{
    public const string ApiRoot = "https://www.googleapis.com/drive/v3";

    /// <summary>Far deeper than any real tree; bounds the recursion against a cyclic walk.</summary>
    const int MaxDepth = 32;

    const string FolderMime = "application/vnd.google-apps.folder";

    readonly ApiClient _api;
    readonly string _root;
    int _skippedNative;

    public GoogleDriveSource(ApiClient api, string? apiRoot = null)
    {
        _api = api;
        _root = (apiRoot ?? ApiRoot).TrimEnd('/');
    }

    public bool CanChange => false;

    public void Dispose() => _api.Dispose();

    /// <summary>Explained in the connect form and on the page — there is nothing useful to fetch.</summary>
    public string? ListingNote => _skippedNative == 0 ? null
        : $"{_skippedNative:N0} Google Docs/Sheets/Slides or shortcut file(s) in this folder are not downloaded: Google does not allow them as files. Export or move them to a normal file type to receive them.";

    public async IAsyncEnumerable<RemoteObject> ListAsync(
        string prefix, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // An empty or all-slash prefix leaves this as "root", so the listing starts at the top of
        // My Drive. Each path part is then looked up under the folder found for the part before
        // it.
        var folder = "root"; // the bucket is "My Drive"
        foreach (var part in prefix.Split('/', StringSplitOptions.RemoveEmptyEntries))
            folder = await FindFolderAsync(folder, part, prefix, ct).ConfigureAwait(false);
        var into = new List<RemoteObject>();
        // Reset before every walk, so ListingNote counts only the most recent listing.
        _skippedNative = 0;
        // Every page of the tree is collected before anything is yielded, so a failure partway
        // through yields no objects at all.
        await WalkAsync(folder, prefix.Trim('/'), 0, into, ct).ConfigureAwait(false);
        foreach (var o in into) yield return o;
    }

    async Task<string> FindFolderAsync(string parent, string name, string fullPrefix, CancellationToken ct)
    {
        // Esc escapes backslashes and quotes so a name can sit inside the query's quoted literal.
        var q = $"name='{Esc(name)}' and '{parent}' in parents and mimeType='{FolderMime}' and trashed=false";
        using var doc = JsonDocument.Parse(await _api.GetStringAsync(() => new HttpRequestMessage(HttpMethod.Get,
            _root + "/files?q=" + Uri.EscapeDataString(q) + "&fields=files(id,name)&pageSize=10&spaces=drive"), ct).ConfigureAwait(false));
        var files = doc.RootElement.GetProperty("files");
        if (files.GetArrayLength() == 0)
            throw new IOException($"The folder '{fullPrefix.Trim('/')}' was not found in My Drive (stopped at '{name}').");
        // Drive allows several folders with the same name under one parent. Only the first one
        // returned is followed.
        return files[0].GetProperty("id").GetString()!;
    }

    async Task WalkAsync(string folderId, string folderKey, int depth, List<RemoteObject> into, CancellationToken ct)
    {
        // Folders below this depth are dropped without being reported.
        if (depth > MaxDepth) return;

        var files = new List<JsonElement>();
        var docs = new List<JsonDocument>();
        string? token = null;
        do
        {
            var q = $"'{folderId}' in parents and trashed=false";
            var url = $"{_root}/files?q={Uri.EscapeDataString(q)}&fields={Uri.EscapeDataString("nextPageToken,files(id,name,mimeType,size,md5Checksum,modifiedTime,version)")}&pageSize=1000&spaces=drive" +
                      (token != null ? "&pageToken=" + Uri.EscapeDataString(token) : "");

            var doc = JsonDocument.Parse(await _api.GetStringAsync(() =>
                new HttpRequestMessage(HttpMethod.Get, url), ct).ConfigureAwait(false));
            docs.Add(doc); // JsonElement aliases the document, so the whole batch lives to the end
            files.AddRange(doc.RootElement.GetProperty("files").EnumerateArray());
            token = doc.RootElement.TryGetProperty("nextPageToken", out var n) ? n.GetString() : null;
        }
        while (token != null);

        // Pages are disposed only after every element drawn from them has been read.
        try
        {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // Drive happily holds two same-named files
        var seenFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // and folders
        // Sorting by id keeps the choice stable across listings: the same duplicate always gets
        // the suffix.
        foreach (var f in files.OrderBy(x => x.GetProperty("id").GetString(), StringComparer.Ordinal))
        {
            var id = f.GetProperty("id").GetString()!;
            var name = f.GetProperty("name").GetString() ?? id;
            var mime = f.TryGetProperty("mimeType", out var m) ? m.GetString() ?? "" : "";

            if (mime == FolderMime)
            {
                await WalkAsync(id, Join(folderKey, seenFolders.Add(name) ? name : Unique(name, id)), depth + 1, into, ct).ConfigureAwait(false);
                continue;
            }
            if (mime.StartsWith("application/vnd.google-apps.", StringComparison.Ordinal))
            {
                // Google Docs/Sheets have no bytes of their own, only an export; shortcuts are
                // links.
                _skippedNative++;
                continue;
            }
            // The first copy keeps its name and later copies are renamed through Unique. The set
            // is case-insensitive, so "A.pdf" and "a.pdf" count as duplicates.
            if (!seen.Add(name)) name = Unique(name, id);

            var md5 = f.TryGetProperty("md5Checksum", out var md) ? md.GetString() : null;
            var version = f.TryGetProperty("version", out var v) ? v.GetString() : null;
            // Drive sends size as a JSON string. A missing or unparsable size becomes 0.
            var size = f.TryGetProperty("size", out var s) && long.TryParse(s.GetString(), out var sz) ? sz : 0;
            var mod = f.TryGetProperty("modifiedTime", out var mt) && mt.TryGetDateTime(out var dt)
                ? dt.ToUniversalTime() : DateTime.MinValue;

            // Drive has no ETag; the MD5 stands in for one, or the version where there is no MD5.
            into.Add(new RemoteObject(Join(folderKey, name), size, md5 ?? version ?? "", mod) { Id = id });
        }
        }
        finally
        {
            foreach (var doc in docs) doc.Dispose();
        }
    }

    public async Task<RemoteDownload> OpenReadAsync(RemoteObject obj, CancellationToken ct)
    {
        var id = obj.Id ?? throw new InvalidOperationException("The file id is missing.");
        // ResponseHeadersRead streams the body instead of buffering it. OwnedStream keeps the
        // response, so disposing the content releases it.
        var resp = await _api.SendAsync(() => new HttpRequestMessage(HttpMethod.Get, _root + "/files/" + id + "?alt=media"),
            ct, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        try
        {
            if (!resp.IsSuccessStatusCode)
                throw _api.Failure(resp.StatusCode, await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            var s = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            return new RemoteDownload
            {
                Content = new OwnedStream(s, resp),
                Length = resp.Content.Headers.ContentLength,
                ExpectedMd5 = obj.ETag.Length == 32 && obj.ETag.All(Uri.IsHexDigit) ? Convert.FromHexString(obj.ETag) : null
            };
        }
        catch { resp.Dispose(); throw; }
    }

    public Task DeleteAsync(RemoteObject obj, CancellationToken ct) =>
        throw new NotSupportedException("Google Drive is connected read-only.");

    public Task MoveAsync(RemoteObject obj, string newKey, CancellationToken ct) =>
        throw new NotSupportedException("Google Drive is connected read-only.");

    static string Join(string folder, string name) => folder.Length == 0 ? name : folder + "/" + name;
    static string Esc(string s) => s.Replace("\\", "\\\\").Replace("'", "\\'");

    /// <summary>"report.pdf" plus the file id, so the second copy is still there.</summary>
    static string Unique(string name, string id)
    {
        // With dot > 0, a leading-dot name such as ".env" gets the tag at the end: ".env
        // (1AbCdEfG)".
        var dot = name.LastIndexOf('.');
        // For example, "report.pdf" with id "1AbCdEfGhIj" becomes "report (1AbCdEfG).pdf".
        var tag = " (" + id[..Math.Min(8, id.Length)] + ")";
        return dot > 0 ? name[..dot] + tag + name[dot..] : name + tag;
    }

    /// <summary>For the sources screen and the connect form — proves the token and names the account.</summary>
    public static async Task<string> AccountAsync(ApiClient api, string? apiRoot = null, CancellationToken ct = default)
    {
        var root = (apiRoot ?? ApiRoot).TrimEnd('/');
        using var doc = JsonDocument.Parse(await api.GetStringAsync(() =>
            new HttpRequestMessage(HttpMethod.Get, root + "/about?fields=user(emailAddress,displayName)"), ct).ConfigureAwait(false));
        var user = doc.RootElement.GetProperty("user");
        // The email is preferred, then the display name. If neither is present, the result is an
        // empty string.
        return (user.TryGetProperty("emailAddress", out var e) ? e.GetString() : null)
              ?? (user.TryGetProperty("displayName", out var n) ? n.GetString() : null) ?? "";
    }
}
