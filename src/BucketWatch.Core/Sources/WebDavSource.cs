using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace BucketWatch.Core.Sources
{
    /// <summary>
    /// A WebDAV server: Nextcloud or ownCloud, or any web server that offers DAV:.
    ///
    /// WebDAV has no single listing request: PROPFIND answers for one collection, so
    /// "everything under the folder" is a walk, one PROPFIND per folder. A server can
    /// change while it is being walked, so the whole listing is collected before any
    /// of it is handed out, and a folder that vanished mid-run is skipped rather than
    /// failing the whole run.
    /// </summary>
    public sealed class WebDavSource : IObjectSource, IDisposable
    {
        private static readonly XNamespace D = "DAV:";

        /// <summary>
        /// How deep the walk may go below the root. A share with a cycle in it (some
        /// servers expose the same collection under two names) would otherwise never end.
        /// </summary>
        public const int MaxDepth = 32;

        private readonly HttpClient _http;
        private readonly Uri _base;          // always ends in '/'
        private readonly string _basePath;   // decoded, for turning hrefs into keys

        public WebDavSource(string baseUrl, string user, string password, HttpMessageHandler handler = null)
        {
            string u = baseUrl.Trim();
            if (!u.EndsWith('/'))
                u += "/";
            _base = new Uri(u, UriKind.Absolute);
            // Decoded so it matches the decoded href paths compared in KeyOf.
            _basePath = Uri.UnescapeDataString(_base.AbsolutePath);

            // A handler handed in is left undisposed, both here and by Dispose.
            _http = handler != null ? new HttpClient(handler, disposeHandler: false) : new HttpClient();
            _http.Timeout = TimeSpan.FromMinutes(30);
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("BucketWatch");
            // "anonymous" is a login (read-only shares); an empty password with no
            // user is just no header at all.
            if (user.Length > 0 || password.Length > 0)
            {
                // Basic authentication sends "user:password" as UTF-8 bytes in base64.
                _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                    "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)));
            }
        }

        public bool NeedsStableListing => true;

        public async IAsyncEnumerable<RemoteObject> ListAsync(string prefix,
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
        {
            var found = new List<RemoteObject>();
            // Cleared for each listing, so ListingNote describes only the most recent walk.
            _skipped.Clear();
            // The walk finishes before the first item is yielded, so a failure anywhere in it
            // yields nothing.
            await WalkAsync(prefix.Trim('/'), 0, found, ct).ConfigureAwait(false);
            foreach (var o in found)
                yield return o;
        }

        /// <summary>Folders the server refused to list (403), by key. A secured share
        /// often has some of them readable and not others.</summary>
        private readonly List<string> _skipped = new();

        /// <summary>The folders the server refused to list during the last listing.</summary>
        public string ListingNote => _skipped.Count == 0
            ? null
            : $"{_skipped.Count} folder(s) refused access (403) and were skipped, for example "
              + $"'{_skipped[0]}'. Give the account read access to them to receive their files.";

        private Uri UrlFor(string key)
        {
            if (key.Length == 0)
                return _base;
            // Each segment is escaped on its own so '/' stays a separator: "a b/c#1" becomes
            // "a%20b/c%231". A trailing '/' on the key is kept, marking a collection.
            string encoded = string.Join('/', key.Trim('/').Split('/').Select(Uri.EscapeDataString));
            return new Uri(_base, encoded + (key.EndsWith('/') ? "/" : ""));
        }

        private async Task WalkAsync(string folderKey, int depth, List<RemoteObject> into, CancellationToken ct)
        {
            // The root is depth 0, so folders down to depth 32 are still listed and anything
            // deeper is dropped without a note.
            if (depth > MaxDepth)
                return;

            Uri url = UrlFor(folderKey.Length == 0 ? "" : folderKey + "/");
            using var req = new HttpRequestMessage(new HttpMethod("PROPFIND"), url);
            // Depth 1 returns the folder and its direct children only; deeper levels come from the
            // recursion below.
            req.Headers.Add("Depth", "1");
            req.Content = new StringContent(
                "<?xml version=\"1.0\"?><d:propfind xmlns:d=\"DAV:\"><d:prop><d:resourcetype/>" +
                "<d:getcontentlength/><d:getlastmodified/><d:getetag/></d:prop></d:propfind>",
                Encoding.UTF8, "application/xml");

            // The whole multistatus body is buffered before parsing.
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
            if (resp.StatusCode == HttpStatusCode.NotFound)
            {
                // A folder that vanished between being found and being walked is not an
                // error. The root ('') vanishing is, because the watch then means nothing.
                if (depth > 0)
                    return;
                throw new IOException($"The folder '{folderKey}' does not exist on the WebDAV server (404).");
            }
            // This applies only below the root. A 403 on the root itself goes on to CheckAuth and
            // fails the run as an account error.
            if (resp.StatusCode == HttpStatusCode.Forbidden && depth > 0)
            {
                // A secured file-sharing host lets an anonymous login see only some of its
                // subfolders; the rest answer 403. Losing those folders is not a reason to
                // lose the files in the ones that are open.
                _skipped.Add(folderKey);
                return;
            }
            CheckAuth(resp);
            if (resp.StatusCode != HttpStatusCode.MultiStatus && !resp.IsSuccessStatusCode)
                throw new IOException($"The WebDAV server answered {(int)resp.StatusCode} {resp.ReasonPhrase} to the folder listing.");

            // Mono's HttpContent refuses a quoted charset (apache sends charset="utf-8").
            if (resp.Content.Headers.ContentType is { CharSet: { } cs }) resp.Content.Headers.ContentType.CharSet = cs.Trim('"');
            string xml = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            XDocument doc;
            try { doc = XDocument.Parse(xml); }
            catch (System.Xml.XmlException ex)
            {
                throw new IOException("The WebDAV server did not answer with a folder listing (is this the WebDAV address?).", ex);
            }

            string self = folderKey.Trim('/');
            foreach (var response in doc.Descendants(D + "response"))
            {
                string href = response.Element(D + "href")?.Value;
                if (string.IsNullOrEmpty(href))
                    continue;
                // An href may be absolute or path-only, and resolving it against the request URL
                // handles both.
                string key = KeyOf(new Uri(url, href));
                // A null key is an href outside the base and is ignored.
                if (key == null || string.Equals(key.TrimEnd('/'), self, StringComparison.Ordinal))
                    continue;   // the folder itself is the first one in its own listing

                // A response can carry several propstats; the 200 one is the real data.
                var prop = response.Elements(D + "propstat")
                    .Where(p => ((string)p.Element(D + "status") ?? "200").Contains(" 200"))
                    .Select(p => p.Element(D + "prop")).FirstOrDefault(p => p != null);
                if (prop == null)
                    continue;

                if (prop.Element(D + "resourcetype")?.Element(D + "collection") != null)
                {
                    // The recursion runs inline, so the listing is depth-first and a subfolder's
                    // files appear where its folder entry stood.
                    await WalkAsync(key.Trim('/'), depth + 1, into, ct).ConfigureAwait(false);
                    continue;
                }

                // A missing or unparsable length leaves size at 0.
                long.TryParse((string)prop.Element(D + "getcontentlength"), out long size);
                // A date without an offset is read as UTC; an unparsable one gives
                // DateTime.MinValue.
                DateTime modified = DateTimeOffset.TryParse(
                    (string)prop.Element(D + "getlastmodified"),
                    CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)
                        ? d.UtcDateTime : DateTime.MinValue;
                // Weak and strong tags compare alike: W/"abc" and "abc" both become abc.
                string etag = ((string)prop.Element(D + "getetag") ?? "").Trim().Replace("W/", "").Trim('"');
                into.Add(new RemoteObject(key.TrimEnd('/'), size, etag, modified));
            }
        }

        /// <summary>
        /// Turns a decoded path into a key relative to the base. With base path "/dav/files/",
        /// "/dav/files/a/b.txt" gives "a/b.txt", "/dav/files" gives "" (the base itself), and
        /// "/other/x" gives null. Because the base path ends in '/', "/dav/filesX" does not count
        /// as inside.
        /// </summary>
        private string KeyOf(Uri u)
        {
            string path = Uri.UnescapeDataString(u.AbsolutePath);
            if (!path.StartsWith(_basePath, StringComparison.Ordinal))
                return path.TrimEnd('/') + "/" == _basePath ? "" : null;
            return path.Substring(_basePath.Length).TrimStart('/');
        }

        private static void CheckAuth(HttpResponseMessage resp)
        {
            // 403 counts as an account failure here. WalkAsync handles a 403 on a subfolder before
            // it calls this.
            if (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden)
                throw new SourceAuthException(
                    $"The WebDAV server refused the account ({(int)resp.StatusCode}). " +
                    "Check the user name and password (an app password for Nextcloud / ownCloud), then save them again.");
        }

        public async Task<RemoteDownload> OpenReadAsync(RemoteObject obj, CancellationToken ct)
        {
            var resp = await _http.GetAsync(UrlFor(obj.Key), HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            try
            {
                CheckAuth(resp);
                resp.EnsureSuccessStatusCode();
                Stream stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                // On success the response is not disposed here; it travels with the stream into
                // OwnedStream. On any failure it is disposed before rethrowing.
                return new RemoteDownload { Content = new OwnedStream(stream, resp), Length = resp.Content.Headers.ContentLength };
            }
            catch
            {
                resp.Dispose();
                throw;
            }
        }

        public async Task DeleteAsync(RemoteObject obj, CancellationToken ct)
        {
            using var resp = await _http.DeleteAsync(UrlFor(obj.Key), ct).ConfigureAwait(false);
            CheckAuth(resp);
            // A 404 counts as done, since the file is already gone.
            if (resp.StatusCode != HttpStatusCode.NotFound)
                resp.EnsureSuccessStatusCode();
        }

        public async Task MoveAsync(RemoteObject obj, string newKey, CancellationToken ct)
        {
            // MKCOL every ancestor first: a MOVE into a folder that does not exist yet
            // can fail, and creating it is harmless where it already exists.
            var parts = newKey.Trim('/').Split('/');
            // This creates ancestors only, never the last segment. For "a/b/c.txt" it creates "a/"
            // then "a/b/".
            for (int i = 1; i < parts.Length; i++)
            {
                using var mk = new HttpRequestMessage(new HttpMethod("MKCOL"), UrlFor(string.Join('/', parts.Take(i)) + "/"));
                using var r = await _http.SendAsync(mk, ct).ConfigureAwait(false);
                CheckAuth(r);
                // 405 (exists) and 201 (made) are both fine.
            }

            using var req = new HttpRequestMessage(new HttpMethod("MOVE"), UrlFor(obj.Key));
            req.Headers.Add("Destination", UrlFor(newKey).AbsoluteUri);
            // With Overwrite F the server refuses a MOVE onto an existing target, and
            // EnsureSuccessStatusCode then throws.
            req.Headers.Add("Overwrite", "F");
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            CheckAuth(resp);
            resp.EnsureSuccessStatusCode();
        }

        public void Dispose() => _http.Dispose();
    }
}
