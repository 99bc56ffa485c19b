/*
 * Runs one watch per source kind against local blob, SFTP and WebDAV servers, whose addresses and
 * credentials come from environment variables. Each test checks which files land in the target
 * folder and what is left at the source. Run saves the secret, starts EngineRun and waits until
 * the activity log shows one SourceChanged per file. Listed then builds a fresh source from the
 * store to see what remains. SourceKit holds helpers shared with the cloud tests, and the last
 * test checks the refusal messages of SourceFactory.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Sas;
using BucketWatch.Core.Config;
using BucketWatch.Core.Sources;
using Renci.SshNet;
using Xunit;

namespace BucketWatch.Core.Tests;

/// <summary>E1, E3, E4: one watch run by the engine against each local server that tests/servers.sh
/// starts (E2, S3, is the engine tests' own source).</summary>
public sealed class SourceServerTests
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own data folder and target
    /// folder.
    /// </summary>
    private readonly string _target = Path.Combine(SourceKit.NewDataFolder(), "in");

    [Fact]
    public async Task Azure_watch_downloads_checking_md5_and_moves_the_files_at_the_source()
    {
        // A unique lowercase container name, so reruns never collide.
        var name = "bw" + Guid.NewGuid().ToString("N")[..12];
        // This credential is only used to set up the container and sign the SAS; the watch itself
        // gets the SAS.
        var key = new StorageSharedKeyCredential("devstoreaccount1",
            "Eby8djF68fZOymErkQaUDKoiSdiMVHT9EHtVF86pTJU9HHzoVc5UWYiRs5R4dw/L4HSREFDoq/CQRLkqfkJDOg==");
        var container = new BlobServiceClient(new Uri(SourceKit.Env("BW_AZURITE")), key).GetBlobContainerClient(name);
        await container.CreateAsync();
        // "other.csv" lies outside the prefix and must stay where it is.
        foreach (var k in new[] { "in/a.csv", "in/sub/b.csv", "other.csv" })
            await container.GetBlobClient(k).UploadAsync(BinaryData.FromString("azure " + k));
        // A container SAS with all permissions for one hour, passed to Run as the watch secret.
        var sas = new BlobSasBuilder(BlobContainerSasPermissions.All, DateTimeOffset.UtcNow.AddHours(1))
            { BlobContainerName = name }.ToSasQueryParameters(key).ToString();

        var w = new WatchConfig { Source = SourceKind.AzureBlob, AzureContainerUrl = container.Uri.ToString(), Prefix = "in/",
            AfterDownload = SourceAction.MoveToPrefix, MoveToPrefix = "done" };
        // Target names are relative to the prefix: "in/a.csv" becomes "a.csv".
        Assert.Equal(["a.csv", "sub/b.csv"], await Run(w, sas, 2));
        Assert.Equal("azure in/a.csv", File.ReadAllText(Path.Combine(_target, "a.csv")));
        // Moved files keep their relative path under "done"; "other.csv" is untouched.
        Assert.Equal(["done/a.csv", "done/sub/b.csv", "other.csv"], await Listed(w, ""));
    }

    [Fact]
    public async Task Sftp_watch_pins_the_host_key_downloads_and_deletes_the_files_at_the_source()
    {
        int port = int.Parse(SourceKit.Env("BW_SFTP_PORT"));
        string user = SourceKit.Env("BW_SFTP_USER"), password = SourceKit.Env("BW_SFTP_PASSWORD");
        // A unique folder under in/, so the server's leftovers from earlier runs are not seen.
        var run = "in/" + Guid.NewGuid().ToString("N")[..8];
        using (var c = new SftpClient("127.0.0.1", port, user, password))
        {
            c.Connect();
            c.CreateDirectory("/" + run);
            c.CreateDirectory("/" + run + "/sub");
            foreach (var k in new[] { "a.txt", "sub/b.txt" })
                c.WriteAllText($"/{run}/{k}", "sftp " + k);
            // Creates "/{run}-link" pointing at the run folder; the watch prefix is the link, so
            // the source must follow it.
            c.SymbolicLink("/" + run, $"/{run}-link");
        }
        // Probes the key before any sign-in; the pin returned is a SHA256 fingerprint.
        var (pin, type, error) = await SftpSource.ProbeHostKeyAsync("127.0.0.1", port, CancellationToken.None);
        Assert.True(pin?.StartsWith("SHA256:"), error);
        Assert.NotNull(type);

        var w = new WatchConfig { Source = SourceKind.Sftp, SftpHost = "127.0.0.1", SftpPort = port, SftpUser = user, SftpHostKey = pin,
            Prefix = run + "-link", AfterDownload = SourceAction.Delete };
        Assert.Equal(["a.txt", "sub/b.txt"], await Run(w, password, 2));
        Assert.Equal("sftp a.txt", File.ReadAllText(Path.Combine(_target, "a.txt")));
        // Listed through the real folder, which must be empty once both files were deleted.
        Assert.Empty(await Listed(w, run));
    }

    [Fact]
    public async Task WebDav_watch_downloads_and_moves_the_files_at_the_source()
    {
        // "a b.txt" checks that spaces survive encoding in listing, download and move.
        var run = await SourceKit.DavFolder("a b.txt", "sub/b.txt");
        var w = new WatchConfig { Source = SourceKind.WebDav, WebDavUrl = SourceKit.Env("BW_DAV").TrimEnd('/'), WebDavUser = SourceKit.Env("BW_DAV_USER"),
            Prefix = run, AfterDownload = SourceAction.MoveToPrefix, MoveToPrefix = run + "/done" };
        Assert.Equal(["a b.txt", "sub/b.txt"], await Run(w, SourceKit.Env("BW_DAV_PASSWORD"), 2));
        Assert.Equal("dav a b.txt", File.ReadAllText(Path.Combine(_target, "a b.txt")));
        // Listed keys are full paths under run, unlike the target names, which are relative to the
        // prefix.
        Assert.Equal([run + "/done/a b.txt", run + "/done/sub/b.txt"], await Listed(w, run));
    }

    /// <summary>Saves the watch and its secret, runs the engine until each file was moved or deleted at
    /// the source, and returns the files in the target folder.</summary>
    private async Task<List<string>> Run(WatchConfig w, string secret, int files)
    {
        (w.Name, w.PollSeconds, w.TargetFolder, w.StartFrom) = ("w", 1, _target, StartFrom.EverythingAlready);
        // The secret must be stored before the engine builds the source from the store.
        CredentialStore.Set(w.SecretKey, secret);
        // The engine is disposed as soon as the condition holds, ending the polling.
        await using (var engine = new EngineRun(new Settings { Watches = { w } }))
            await engine.Until(() => SourceKit.Activity().Count(l => l.Contains("\"Kind\":\"SourceChanged\"")) == files);
        return SourceKit.Files(_target);
    }

    /// <summary>The keys at the source under the prefix, through the watch's own source.</summary>
    private static async Task<IEnumerable<string>> Listed(WatchConfig w, string prefix)
    {
        // The secret saved by Run is still in the store, so the same watch builds again.
        var src = SourceFactory.CreateFromStore(w, out _);
        // A null from the cast is allowed by using, so sources that are not IDisposable work too.
        using (src as IDisposable) return (await SourceKit.List(src, prefix)).Select(o => o.Key);
    }

    [Fact]
    public async Task Refusals_name_what_is_missing_or_wrong()
    {
        // Asserts that the factory refused, and returns its reason.
        string Problem(WatchConfig w)
        {
            Assert.Null(SourceFactory.CreateFromStore(w, out var problem));
            return problem;
        }
        var azure = new WatchConfig { Source = SourceKind.AzureBlob, AzureContainerUrl = "http://127.0.0.1:10000/devstoreaccount1/c" };
        Assert.Contains("No secret is saved under " + azure.SecretKey, Problem(azure));
        // With a secret saved, the next refusal must come from the address alone.
        CredentialStore.Set(azure.SecretKey, "sv=x&sig=y");
        azure.AzureContainerUrl = "container";
        // A bare name is not a valid container address.
        Assert.Contains("not a valid address", Problem(azure));

        var s3 = new WatchConfig { Source = SourceKind.AmazonS3, S3Bucket = "b" };
        CredentialStore.Set(s3.SecretKey, "secret");
        // With the secret present, the missing key id is named by its store key.
        Assert.Contains(s3.KeyIdKey, Problem(s3));

        var dav = new WatchConfig { Source = SourceKind.WebDav, WebDavUrl = "ftp://127.0.0.1/dav/" };
        Assert.Contains("WebDAV address is not valid", Problem(dav));
        // Cloud kinds with no saved grant are refused before any request is made.
        foreach (var kind in new[] { SourceKind.OneDrive, SourceKind.GoogleDrive, SourceKind.Dropbox })
            Assert.StartsWith("Not connected yet", Problem(new WatchConfig { Source = kind }));

        // A changed host key stops before anything is sent; an unconfirmed one never connects.
        var sftp = new WatchConfig { Source = SourceKind.Sftp, SftpHost = "127.0.0.1", SftpUser = SourceKit.Env("BW_SFTP_USER"),
            SftpPort = int.Parse(SourceKit.Env("BW_SFTP_PORT")), SftpHostKey = "SHA256:AAAA" };
        CredentialStore.Set(sftp.SecretKey, SourceKit.Env("BW_SFTP_PASSWORD"));
        // The factory builds the source; the host key check fails only once it connects during
        // listing.
        var changed = await Assert.ThrowsAsync<SourceAuthException>(() => SourceKit.List(SourceFactory.CreateFromStore(sftp, out _), ""));
        Assert.Contains("host key changed", changed.Message);
        // An empty pin is also refused with SourceAuthException.
        sftp.SftpHostKey = "";
        await Assert.ThrowsAsync<SourceAuthException>(() => SourceKit.List(SourceFactory.CreateFromStore(sftp, out _), ""));
    }
}

/// <summary>What the source and engine tests share: a fresh data folder, the local servers, what a run left.</summary>
internal static class SourceKit
{
    /// <summary>
    /// Fails with the variable's name, so a missing server setup is obvious.
    /// </summary>
    public static string Env(string name) => Environment.GetEnvironmentVariable(name)
        ?? throw new InvalidOperationException(name + " is not set: run `source tests/servers.sh` first.");

    public static string NewDataFolder()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bw-src-" + Guid.NewGuid().ToString("N"))).FullName;
        // Sets the variable for the whole process, so every later store and log in the test uses
        // this folder.
        Environment.SetEnvironmentVariable("BUCKETWATCH_DATA", dir);
        return dir;
    }

    public static async Task<List<RemoteObject>> List(IObjectSource src, string prefix)
    {
        var all = new List<RemoteObject>();
        await foreach (var o in src.ListAsync(prefix, CancellationToken.None)) all.Add(o);
        // Ordinal order makes the assertions independent of listing order: space sorts before "/"
        // and "B" before "b", so "sub (F3)/B.TXT" < "sub/B.TXT" < "sub/b (b2).txt".
        return all.OrderBy(o => o.Key, StringComparer.Ordinal).ToList();
    }

    public static async Task<(string Text, byte[] Md5, byte[] Expected)> Read(IObjectSource src, RemoteObject o)
    {
        // The download is disposed after the copy.
        await using var d = await src.OpenReadAsync(o, CancellationToken.None);
        using var mem = new MemoryStream();
        await d.Content.CopyToAsync(mem);
        // Returns the text, the MD5 of the bytes actually read, and the source's ExpectedMd5 for
        // comparison.
        return (Encoding.UTF8.GetString(mem.ToArray()), MD5.HashData(mem.ToArray()), d.ExpectedMd5);
    }

    /// <summary>A new folder on the WebDAV server with these files ("dav " + name in each); its name.</summary>
    public static async Task<string> DavFolder(params string[] files)
    {
        var run = "r" + Guid.NewGuid().ToString("N")[..8];
        using var http = Dav();
        // The parent is made before "sub/", because WebDAV MKCOL needs an existing parent.
        foreach (var folder in new[] { run + "/", run + "/sub/" })
            (await http.SendAsync(new HttpRequestMessage(new HttpMethod("MKCOL"), folder))).EnsureSuccessStatusCode();
        foreach (var k in files)
            (await http.PutAsync(run + "/" + Uri.EscapeDataString(k).Replace("%2F", "/"), new StringContent("dav " + k))).EnsureSuccessStatusCode();
        return run;
    }

    /// <summary>A client of the WebDAV server, signed in.</summary>
    public static HttpClient Dav()
    {
        var http = new HttpClient { BaseAddress = new Uri(Env("BW_DAV")) };
        // Basic sign-in from the environment's user name and password on every request.
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes(Env("BW_DAV_USER") + ":" + Env("BW_DAV_PASSWORD"))));
        return http;
    }

    /// <summary>
    /// Empty until the engine has written any activity.
    /// </summary>
    public static string[] Activity() => File.Exists(Paths.ActivityFile) ? File.ReadAllLines(Paths.ActivityFile) : [];

    /// <summary>
    /// Paths relative to dir with forward slashes, sorted; empty if the folder was never created.
    /// </summary>
    public static List<string> Files(string dir) => !Directory.Exists(dir) ? [] :
        Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(dir, f).Replace('\\', '/')).Order().ToList();
}
