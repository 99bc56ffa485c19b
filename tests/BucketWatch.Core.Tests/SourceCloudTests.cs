/*
 * Drives the OneDrive, Google Drive and Dropbox sources end to end, with FakeCloud plugged in as
 * the HTTP handler so that every API call and token call passes through one SendAsync. Each test
 * builds its source from a freshly saved refresh token and lists under a prefix through
 * SourceKit.List. It then reads one object and checks the renewal count and that the last rotated
 * refresh token was written back to TokenStore. FakeCloud answers the first API call with
 * FirstAnswer (401, 429 or 503), so every test also takes a retry path before the test's own Api
 * routing answers. Each source is finally checked as read-only and disposed.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using BucketWatch.Core.Config;
using BucketWatch.Core.OAuth;
using BucketWatch.Core.Sources;
using Xunit;

namespace BucketWatch.Core.Tests;

/// <summary>E5-E7 through the code's own seam: a fake handler answers as Graph, Drive and Dropbox do,
/// and its token endpoint rotates the refresh token on every renewal.</summary>
public sealed class SourceCloudTests
{
    /// <summary>
    /// The body served for a.txt; read back in each test to prove the download returns the same
    /// bytes.
    /// </summary>
    private const string A = "hello drive";
    /// <summary>
    /// Lowercase hex MD5 of A, served as Drive's md5Checksum so the source has an expected hash to
    /// compare with the bytes it reads.
    /// </summary>
    private static readonly string AMd5 = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(A))).ToLowerInvariant();

    /// <summary>
    /// Renewals come to 2: one before the first call (at1), then one more after the forced 401
    /// (at2), after which the call is retried.
    /// </summary>
    [Fact]
    public async Task OneDrive_site_library_lists_reads_renews_after_401_and_saves_the_rotated_grant()
    {
        var cloud = new FakeCloud { FirstAnswer = HttpStatusCode.Unauthorized };
        // Routing by path checks several things. The site is resolved from the site address, and
        // the library is matched to "documents" ignoring case, so d1 wins and "Other" is passed
        // over. The path-addressed folder arrives with its space percent-encoded. Subfolder "sub"
        // is walked by item id.
        cloud.Api = (r, _) => r.RequestUri.AbsolutePath switch
        {
            "/v1.0/sites/contoso.sharepoint.com:/sites/Team" => Json("""{"id":"site1"}"""),
            "/v1.0/sites/site1/drives" => Json("""{"value":[{"id":"d0","name":"Other","driveType":"documentLibrary"},{"id":"d1","name":"Documents"}]}"""),
            "/v1.0/drives/d1/root:/In%20Box:/children" => Json("""{"value":[{"id":"1","name":"a.txt","size":11,"cTag":"c1","lastModifiedDateTime":"2024-05-01T10:00:00Z","file":{}},{"id":"2","name":"sub","folder":{}},{"id":"9","name":"shared","remoteItem":{}}]}"""),
            "/v1.0/drives/d1/items/2/children" => Json("""{"value":[{"id":"3","name":"b.txt","size":3,"eTag":"e3","file":{}}]}"""),
            "/v1.0/drives/d1/items/1/content" => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(A) },
            _ => new HttpResponseMessage(HttpStatusCode.NotFound),
        };
        // Trailing slashes on CloudSite and GraphRoot, and the slashes around "/In Box/", must all
        // be tolerated; keys come out as "In Box/a.txt".
        var w = new WatchConfig { Source = SourceKind.OneDrive, CloudSite = "https://contoso.sharepoint.com/sites/Team/", CloudLibrary = "documents" };
        var src = cloud.Build(w, new SourceBuildOptions { GraphRoot = "https://graph.test/v1.0/" });

        var found = await SourceKit.List(src, "/In Box/");
        Assert.Equal(["In Box/a.txt", "In Box/sub/b.txt"], found.Select(o => o.Key));
        // a.txt takes its ETag from cTag and its time as UTC.
        Assert.Equal(("c1", new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc)), (found[0].ETag, found[0].ModifiedUtc));
        // b.txt has no cTag, so its eTag is used instead.
        Assert.Equal("e3", found[1].ETag);
        // The remoteItem "shared" is left out of the listing but named in the note.
        Assert.Contains("'In Box/shared'", src.ListingNote);
        Assert.Equal(A, (await SourceKit.Read(src, found[0])).Text);
        cloud.AssertRotatedAndSaved(w, renewals: 2);
        await AssertReadOnly(src, found[0]);
    }

    /// <summary>
    /// Only one renewal is expected here: the 429 is waited out, not treated as a sign-in problem.
    /// </summary>
    [Fact]
    public async Task GoogleDrive_walks_folders_skips_native_docs_waits_on_429_and_checks_md5()
    {
        // Collects every delay the source asks for, so the Retry-After handling can be checked
        // without real waiting.
        var waits = new List<TimeSpan>();
        var cloud = new FakeCloud { FirstAnswer = (HttpStatusCode)429 };
        cloud.Api = (r, _) =>
        {
            // The query is unescaped so that the Drive search predicates can be matched as plain
            // text.
            var q = Uri.UnescapeDataString(r.RequestUri.Query);
            if (r.RequestUri.AbsolutePath == "/drive/v3/files/a1") return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(A) };
            // The prefix folder is found by name under root, giving F1.
            if (q.Contains("name='In' and 'root' in parents")) return Json("""{"files":[{"id":"F1","name":"In"}]}""");
            // The first page of F1 has no pageToken. It returns nextPageToken p2, so a second
            // request must follow. The native document "Plan" is skipped and counted in the note.
            if (q.Contains("'F1' in parents") && !q.Contains("&pageToken=")) return Json($$"""{"nextPageToken":"p2","files":[{"id":"a1","name":"a.txt","mimeType":"text/plain","size":"11","md5Checksum":"{{AMd5}}","modifiedTime":"2024-05-01T10:00:00Z","version":"7"},{"id":"g1","name":"Plan","mimeType":"application/vnd.google-apps.document"}]}""");
            // The second page holds two folders that are both named "sub"; F2 keeps the plain name
            // and F3 becomes "sub (F3)".
            if (q.Contains("'F1' in parents")) return Json("""{"files":[{"id":"F3","name":"sub","mimeType":"application/vnd.google-apps.folder"},{"id":"F2","name":"sub","mimeType":"application/vnd.google-apps.folder"}]}""");
            if (q.Contains("'F3' in parents")) return Json("""{"files":[{"id":"c1","name":"B.TXT","size":"3","version":"1"}]}""");
            // b.txt and B.TXT collide ignoring case: B.TXT keeps its name and b.txt becomes "b
            // (b2).txt", with the id placed before the extension.
            if (q.Contains("'F2' in parents")) return Json("""{"files":[{"id":"b2","name":"b.txt","size":"3","version":"4"},{"id":"b1","name":"B.TXT","size":"3","version":"5"}]}""");
            return new HttpResponseMessage(HttpStatusCode.NotFound);
        };
        var w = new WatchConfig { Source = SourceKind.GoogleDrive };
        // DriveRoot has no trailing slash; Delay records each wait instead of sleeping.
        var src = cloud.Build(w, new SourceBuildOptions { DriveRoot = "https://drive.test/drive/v3", Delay = (t, _) => { waits.Add(t); return Task.CompletedTask; } });

        var found = await SourceKit.List(src, "In");
        Assert.Equal(["In/a.txt", "In/sub (F3)/B.TXT", "In/sub/B.TXT", "In/sub/b (b2).txt"], found.Select(o => o.Key));
        // Exactly one wait of 7 s, taken from the Retry-After that FakeCloud adds to the 429.
        Assert.Equal([TimeSpan.FromSeconds(7)], waits);
        Assert.StartsWith("1 Google Docs", src.ListingNote);
        var (text, md5, expected) = await SourceKit.Read(src, found[0]);
        Assert.Equal(A, text);
        // The MD5 of the bytes read must equal the ExpectedMd5 the source took from md5Checksum.
        Assert.Equal(md5, expected);
        cloud.AssertRotatedAndSaved(w, renewals: 1);
        await AssertReadOnly(src, found[0]);
    }

    [Fact]
    public async Task Dropbox_pages_the_recursive_listing_waits_on_503_and_downloads_by_id()
    {
        // A 503 is retried after the Delay, with no extra renewal, so the count stays at 1.
        var cloud = new FakeCloud { FirstAnswer = HttpStatusCode.ServiceUnavailable };
        // Matching is on the full address and the body. The listing must ask for "/In" (the
        // slashes of "/In/" trimmed) with recursive true. The continue call must send back cursor
        // c1 while has_more is true.
        cloud.Api = (r, body) => r.RequestUri.AbsoluteUri switch
        {
            "https://api.dropbox.test/2/files/list_folder" when body.Contains("\"path\":\"/In\"") && body.Contains("\"recursive\":true")
                => Json("""{"entries":[{".tag":"folder","path_display":"/in/sub"},{".tag":"file","id":"id:a","path_display":"/in/a.txt","rev":"r1","size":11,"server_modified":"2024-05-01T10:00:00Z"}],"has_more":true,"cursor":"c1"}"""),
            "https://api.dropbox.test/2/files/list_folder/continue" when body == """{"cursor":"c1"}"""
                => Json("""{"entries":[{".tag":"file","id":"id:b","path_display":"/in/sub/b.txt","rev":"r2","size":3},{".tag":"deleted","path_display":"/in/old.txt"}],"has_more":false}"""),
            "https://content.dropbox.test/2/files/download" when r.Headers.GetValues("Dropbox-API-Arg").Single() == """{"path":"id:a"}"""
                => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(A) },
            _ => new HttpResponseMessage(HttpStatusCode.Conflict) { Content = new StringContent("""{"error_summary":"path/not_found/"}""") },
        };
        var w = new WatchConfig { Source = SourceKind.Dropbox };
        var src = cloud.Build(w, new SourceBuildOptions
        {
            DropboxApiRoot = "https://api.dropbox.test/2/", DropboxContentRoot = "https://content.dropbox.test/2",
            Delay = (_, _) => Task.CompletedTask,
        });

        var found = await SourceKit.List(src, "/In/");
        // The server's lowercase "/in/..." paths come out under the caller's "In"; the folder
        // entry and the deleted entry are not listed.
        Assert.Equal(["In/a.txt", "In/sub/b.txt"], found.Select(o => o.Key));
        // rev becomes the ETag, and the Dropbox id is kept as Id for the download.
        Assert.Equal(("r1", "id:a", 11L), (found[0].ETag, found[0].Id, found[0].Size));
        Assert.Equal(A, (await SourceKit.Read(src, found[0])).Text);
        cloud.AssertRotatedAndSaved(w, renewals: 1);
        var missing = await Assert.ThrowsAsync<IOException>(() => SourceKit.List(src, "Gone"));
        Assert.Contains("'Gone' was not found", missing.Message);
        await AssertReadOnly(src, found[0]);
    }

    [Fact]
    public async Task Api_failures_become_sign_in_or_io_errors_with_the_status()
    {
        // A 401 that survives one renewal is a refused sign-in; other statuses carry their code.
        var cloud = new FakeCloud { Api = (_, _) => new HttpResponseMessage(HttpStatusCode.Unauthorized) };
        // An API that always answers 401: renew (at1), 401, renew (at2), 401, then
        // SourceAuthException.
        var src = cloud.Build(new WatchConfig { Source = SourceKind.Dropbox }, new SourceBuildOptions { DropboxApiRoot = "https://api.dropbox.test/2" });
        var refused = await Assert.ThrowsAsync<SourceAuthException>(() => SourceKit.List(src, ""));
        Assert.Contains("Dropbox refused the sign-in (401)", refused.Message);
        // Exactly two renewals: the refusal comes after the second 401, not after a loop of
        // retries.
        Assert.Equal(2, cloud.Renewals);

        cloud = new FakeCloud { Api = (_, _) => new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent("itemNotFound") } };
        src = cloud.Build(new WatchConfig { Source = SourceKind.OneDrive }, new SourceBuildOptions { GraphRoot = "https://graph.test/v1.0" });
        // A Graph 404 on the prefix lookup becomes a not-found message naming the prefix.
        Assert.Contains("'Nope' was not found in this drive", (await Assert.ThrowsAsync<IOException>(() => SourceKit.List(src, "Nope"))).Message);

        cloud = new FakeCloud { Api = (_, _) => new HttpResponseMessage(HttpStatusCode.Forbidden) { Content = new StringContent("denied") } };
        src = cloud.Build(new WatchConfig { Source = SourceKind.GoogleDrive }, new SourceBuildOptions { DriveRoot = "https://drive.test/drive/v3" });
        // Other statuses are reported with the provider name, the status code and text, and the
        // response body.
        Assert.Equal("Google answered 403 Forbidden: denied", (await Assert.ThrowsAsync<IOException>(() => SourceKit.List(src, ""))).Message);

        // The grant is there but the build knows no app id for the provider.
        var w = new WatchConfig { Source = SourceKind.GoogleDrive };
        // The grant is saved into the data folder the previous Build set, so only the empty client
        // id can cause the refusal.
        TokenStore.Save(w.OAuthKey, new OAuthGrant { RefreshToken = "rt0" });
        Assert.Null(SourceFactory.CreateFromStore(w, out var problem, options: new SourceBuildOptions { Provider = FakeCloud.Provider(SourceKind.GoogleDrive) with { ClientId = "" } }));
        Assert.Contains("sign-in is not available in this build", problem);
    }

    /// <summary>
    /// Cloud sources report CanChange false and refuse both delete and move; the source is disposed
    /// here because the tests hold no using.
    /// </summary>
    private static async Task AssertReadOnly(IObjectSource src, RemoteObject o)
    {
        Assert.False(src.CanChange);
        await Assert.ThrowsAsync<NotSupportedException>(() => src.DeleteAsync(o, CancellationToken.None));
        await Assert.ThrowsAsync<NotSupportedException>(() => src.MoveAsync(o, "done/x", CancellationToken.None));
        ((IDisposable)src).Dispose();
    }

    /// <summary>
    /// A 200 JSON reply, also used by FakeCloud for token answers.
    /// </summary>
    internal static HttpResponseMessage Json(string body) =>
        new(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
}

/// <summary>One fake cloud: a token endpoint that hands out at{n} and rotates rt{n-1} to rt{n}, and the API
/// behind it, which wants the latest access token and answers the first call with FirstAnswer.</summary>
internal sealed class FakeCloud : HttpMessageHandler
{
    /// <summary>
    /// Receives each API request and its body read as a string, which is empty when there is no
    /// content.
    /// </summary>
    public Func<HttpRequestMessage, string, HttpResponseMessage> Api;
    /// <summary>
    /// Served once and then cleared, so every later call reaches Api.
    /// </summary>
    public HttpStatusCode? FirstAnswer;
    /// <summary>
    /// Counts token calls; it is also the number in the current access token and refresh token.
    /// </summary>
    public int Renewals;

    /// <summary>
    /// Keeps the real provider for the kind but sends token requests to the fake token address,
    /// with a client id that SendAsync checks by prefix.
    /// </summary>
    public static OAuthProvider Provider(SourceKind kind) =>
        OAuthProviders.For(kind) with { TokenUrl = "https://login.test/token", ClientId = "client-" + kind };

    /// <summary>Saves the grant through TokenStore in a fresh data folder and builds the source from the store.</summary>
    public IObjectSource Build(WatchConfig w, SourceBuildOptions o)
    {
        // A fresh data folder, so the store holds only the grant saved below and nothing from
        // earlier tests.
        SourceKit.NewDataFolder();
        // The saved account must survive rotation; AssertRotatedAndSaved checks it next to the new
        // refresh token.
        TokenStore.Save(w.OAuthKey, new OAuthGrant { Provider = "x", Account = "me@test", RefreshToken = "rt0" });
        // Only the roots and Delay come from o; the handler and provider are always FakeCloud's
        // own.
        var src = SourceFactory.CreateFromStore(w, out var problem, options: new SourceBuildOptions
        {
            Handler = this, Provider = Provider(w.Source), GraphRoot = o.GraphRoot, DriveRoot = o.DriveRoot,
            DropboxApiRoot = o.DropboxApiRoot, DropboxContentRoot = o.DropboxContentRoot, Delay = o.Delay,
        });
        // Shows the factory's refusal text if the build failed.
        Assert.True(src != null, problem);
        return src;
    }

    public void AssertRotatedAndSaved(WatchConfig w, int renewals)
    {
        Assert.Equal(renewals, Renewals);
        var saved = TokenStore.TryLoad(w.OAuthKey, out var problem);
        Assert.True(saved != null, problem);
        // After n renewals the store must hold rt{n}; for example, 2 renewals leave rt2.
        Assert.Equal(("rt" + renewals, "me@test"), (saved.RefreshToken, saved.Account));
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
    {
        // The token endpoint branch, which is never subject to FirstAnswer.
        if (r.RequestUri.AbsoluteUri == "https://login.test/token")
        {
            var form = await r.Content.ReadAsStringAsync(ct);
            // The form must carry the newest refresh token. After one renewal only rt1 is
            // accepted, so a source that reuses rt0 fails here.
            Assert.Contains($"grant_type=refresh_token&refresh_token=rt{Renewals}&client_id=client-", form);
            Renewals++;
            // The access token and refresh token both take the new count: after the first renewal
            // at1 and rt1.
            return SourceCloudTests.Json($$"""{"access_token":"at{{Renewals}}","expires_in":3600,"refresh_token":"rt{{Renewals}}"}""");
        }
        // Every API call must carry the newest access token, so a source that keeps an old token
        // after renewing fails here.
        Assert.Equal("Bearer at" + Renewals, r.Headers.Authorization?.ToString());
        if (FirstAnswer is { } first)
        {
            FirstAnswer = null;
            var resp = new HttpResponseMessage(first);
            // Retry-After 7 is sent with any first answer; the Google test checks it became a 7 s
            // wait.
            resp.Headers.Add("Retry-After", "7");
            return resp;
        }
        return Api(r, r.Content == null ? "" : await r.Content.ReadAsStringAsync(ct));
    }
}
