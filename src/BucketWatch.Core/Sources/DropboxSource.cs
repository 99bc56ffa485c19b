/*
 * Lists and downloads files from a Dropbox account through its v2 HTTP API, using a supplied
 * ApiClient for sending requests and building errors. ListAsync walks a recursive folder listing
 * page by page through PostAsync, turns each file entry into a RemoteObject, and yields them only
 * after the last page arrives. OpenReadAsync streams one file's content, identified by its id when
 * known, otherwise by its key. Delete and move always throw, matching CanChange being false.
 * AccountAsync is a static helper that needs no instance.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using BucketWatch.Core.OAuth;

namespace BucketWatch.Core.Sources;

/// <summary>
/// Dropbox API v2 source. Read-only in this build (the scope request is
/// files.metadata.read + files.content.read only).
/// </summary>
public sealed class DropboxSource : IObjectSource, IDisposable
{
    public const string ApiRoot = "https://api.dropboxapi.com/2";
    public const string ContentRoot = "https://content.dropboxapi.com/2";

    /// <summary>
    /// Owned by this source: Dispose disposes it, so callers must not share it with a longer-lived
    /// user.
    /// </summary>
    private readonly ApiClient _api;
    private readonly string _rpc;
    private readonly string _content;

    public DropboxSource(ApiClient api, string? apiRoot = null, string? contentRoot = null)
    {
        _api = api;
        _rpc = (apiRoot ?? ApiRoot).TrimEnd('/');
        _content = (contentRoot ?? ContentRoot).TrimEnd('/');
    }

    public bool CanChange => false;

    public void Dispose() => _api.Dispose();

    public async IAsyncEnumerable<RemoteObject> ListAsync(
        string prefix, [EnumeratorCancellation] CancellationToken ct)
    {
        // Dropbox paths are relative to the user root ("" root, not "/"):
        // accept a stored "/Folder" or a bare "Folder".
        string folder = prefix.Trim('/');
        // Every page is gathered before anything is yielded, so a failure on a later page yields
        // no objects at all.
        var found = new List<RemoteObject>();
        string? cursor = null;
        do
        {
            // The first request starts the listing and later ones pass the returned cursor. An
            // empty folder lists from the root path "".
            Task<JsonDocument> task = cursor == null
                ? PostAsync("/files/list_folder", new
                  {
                      path = folder.Length == 0 ? "" : "/" + folder,
                      recursive = true,
                      include_deleted = false,
                      limit = 2000
                  }, folder, ct)
                : PostAsync("/files/list_folder/continue", new { cursor }, folder, ct);
            using JsonDocument doc = await task.ConfigureAwait(false);
            JsonElement root = doc.RootElement;
            foreach (JsonElement e in root.GetProperty("entries").EnumerateArray())
            {
                if (e.GetProperty(".tag").GetString() != "file")
                    continue; // skip folder / deleted entries
                string path = e.GetProperty("path_display").GetString() ?? "";
                // A missing size falls back to 0, and a missing or unparseable modification time
                // to DateTime.MinValue.
                long size = e.TryGetProperty("size", out JsonElement s) && s.TryGetInt64(out long v) ? v : 0;
                DateTime mod = e.TryGetProperty("server_modified", out JsonElement m)
                               && m.TryGetDateTime(out DateTime d) ? d.ToUniversalTime() : DateTime.MinValue;
                string rel = path.TrimStart('/');
                // Rewrites the matched prefix in the stored folder's casing. With folder "Photos"
                // and path_display "/photos/a.jpg", rel becomes "Photos/a.jpg".
                if (folder.Length > 0 && rel.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
                    rel = folder + rel.Substring(folder.Length);
                // The version tag is the "rev" value or "" when absent. Id stays null when absent,
                // and OpenReadAsync then falls back to the key.
                found.Add(new RemoteObject(rel, size,
                    e.TryGetProperty("rev", out var r) ? r.GetString() ?? "" : "", mod)
                {
                    Id = e.TryGetProperty("id", out var id) ? id.GetString() : null
                });
            }

            // The loop stops once has_more is false, and the cursor is read only when more pages
            // exist.
            cursor = root.GetProperty("has_more").GetBoolean() ? root.GetProperty("cursor").GetString() : null;
        } while (cursor != null);

        foreach (RemoteObject obj in found)
        {
            yield return obj;
        }
    }

    private async Task<JsonDocument> PostAsync(
        string path, object payload, string folderForError, CancellationToken ct)
    {
        string json = JsonSerializer.Serialize(payload);
        using HttpResponseMessage resp = await _api.SendAsync(
            () => new HttpRequestMessage(HttpMethod.Post, _rpc + path)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            }, ct).ConfigureAwait(false);
        string content = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            // Any error body containing "not_found" becomes a folder-not-found IOException,
            // including failures on continue pages.
            if (content.Contains("not_found", StringComparison.Ordinal))
                throw new IOException($"The folder '{folderForError}' was not found in this Dropbox.");
            throw _api.Failure(resp.StatusCode, content);
        }
        // The caller owns the returned document and must dispose it, as ListAsync does with using.
        return JsonDocument.Parse(content);
    }

    public async Task<RemoteDownload> OpenReadAsync(RemoteObject obj, CancellationToken ct)
    {
        // Paths may contain non-ASCII: JavaScriptEncoder.Default keeps
        // them 7-bit-escaped — the api requires args pure ASCII.
        string arg = JsonSerializer.Serialize(new { path = obj.Id ?? "/" + obj.Key },
            new JsonSerializerOptions { Encoder = JavaScriptEncoder.Default });
        // Only headers are awaited, so the body streams. The response must outlive this method and
        // is handed to OwnedStream rather than disposed here.
        var resp = await _api.SendAsync(
            () => new HttpRequestMessage(HttpMethod.Post, _content + "/files/download")
            {
                Headers = { { "Dropbox-API-Arg", arg } }
            }, ct, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        try
        {
            if (!resp.IsSuccessStatusCode)
                throw _api.Failure(resp.StatusCode, await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            Stream s = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            // Length is null when the response carries no Content-Length header.
            return new RemoteDownload { Content = new OwnedStream(s, resp), Length = resp.Content.Headers.ContentLength };
        }
        catch
        {
            // Disposed only on failure, because on success the returned stream owns the response.
            resp.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Non-async, so the exception is thrown at call time rather than stored in a returned task.
    /// </summary>
    public Task DeleteAsync(RemoteObject obj, CancellationToken ct) =>
        throw new NotSupportedException("Dropbox is connected read-only.");

    public Task MoveAsync(RemoteObject obj, string newKey, CancellationToken ct) =>
        throw new NotSupportedException("Dropbox is connected read-only.");

    /// <summary>The account's email (preferred) or display name — Settings display.</summary>
    public static async Task<string> AccountAsync(
        ApiClient api, string? apiRoot = null, CancellationToken ct = default)
    {
        using JsonDocument doc = JsonDocument.Parse(await api.GetStringAsync(
            () => new HttpRequestMessage(HttpMethod.Post,
                (apiRoot ?? ApiRoot).TrimEnd('/') + "/users/get_current_account"), ct).ConfigureAwait(false));
        JsonElement root = doc.RootElement;
        // Prefers "email", then "name.display_name", and returns "" if neither is present.
        return (root.TryGetProperty("email", out var e) ? e.GetString() : null)
               ?? (root.TryGetProperty("name", out var n) && n.TryGetProperty("display_name", out var dn)
                  ? dn.GetString() : null)
               ?? "";
    }
}
