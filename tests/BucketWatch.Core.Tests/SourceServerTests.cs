using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Sas;
using BucketWatch.Core.Config;
using BucketWatch.Core.Sources;
using Renci.SshNet;
using Xunit;

namespace BucketWatch.Core.Tests;

/// <summary>E1-E4 against the local servers that tests/servers.sh starts.</summary>
public sealed class SourceServerTests
{
    [Fact]
    public async Task Azure_lists_reads_with_md5_moves_and_deletes()
    {
        var name = "bw" + Guid.NewGuid().ToString("N")[..12];
        var key = new StorageSharedKeyCredential("devstoreaccount1",
            "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==");
        var container = new BlobServiceClient(new Uri(SourceKit.Env("BW_AZURITE")), key).GetBlobContainerClient(name);
        await container.CreateAsync();
        foreach (var k in new[] { "in/a.csv", "in/sub/b.csv", "other.csv" })
            await container.GetBlobClient(k).UploadAsync(BinaryData.FromString("azure " + k));
        var sas = new BlobSasBuilder(BlobContainerSasPermissions.All, DateTimeOffset.UtcNow.AddHours(1))
            { BlobContainerName = name }.ToSasQueryParameters(key).ToString();

        var w = new WatchConfig { Source = SourceKind.AzureBlob, AzureContainerUrl = container.Uri.ToString() };
        var src = SourceKit.FromStore(w, sas);
        await SourceKit.Exercise(src, "in/", ["in/a.csv", "in/sub/b.csv"], "azure in/a.csv", md5: true,
            "in/a.csv", "done/a.csv", "in/sub/b.csv", "", ["done/a.csv", "other.csv"]);
    }

    [Fact]
    public async Task S3_lists_reads_with_etag_md5_moves_and_deletes()
    {
        var bucket = "bw" + Guid.NewGuid().ToString("N")[..12];
        using var s3 = new AmazonS3Client(new BasicAWSCredentials("AKIDTEST", "secret"),
            new AmazonS3Config { ServiceURL = SourceKit.Env("BW_S3"), ForcePathStyle = true, AuthenticationRegion = "us-east-1" });
        await s3.PutBucketAsync(bucket);
        foreach (var k in new[] { "in/a.csv", "in/sub/b.csv", "in/sub/", "other.csv" })
            await s3.PutObjectAsync(new PutObjectRequest { BucketName = bucket, Key = k, ContentBody = k.EndsWith('/') ? "" : "s3 " + k });

        var w = new WatchConfig { Source = SourceKind.AmazonS3, S3Bucket = bucket, S3ServiceUrl = SourceKit.Env("BW_S3") };
        var src = SourceKit.FromStore(w, "secret", "AKIDTEST");
        await SourceKit.Exercise(src, "in/", ["in/a.csv", "in/sub/b.csv"], "s3 in/a.csv", md5: true,
            "in/a.csv", "done/a.csv", "in/sub/b.csv", "", ["done/a.csv", "other.csv"]);
    }

    [Fact]
    public async Task Sftp_pins_the_host_key_lists_reads_moves_and_deletes()
    {
        int port = int.Parse(SourceKit.Env("BW_SFTP_PORT"));
        string user = SourceKit.Env("BW_SFTP_USER"), password = SourceKit.Env("BW_SFTP_PASSWORD");
        var run = "in/" + Guid.NewGuid().ToString("N")[..8];
        using (var c = new SftpClient("127.0.0.1", port, user, password))
        {
            c.Connect();
            c.CreateDirectory("/" + run);
            c.CreateDirectory("/" + run + "/sub");
            foreach (var k in new[] { "a.txt", "sub/b.txt" })
                c.WriteAllText($"/{run}/{k}", "sftp " + k);
        }
        var (pin, type, error) = await SftpSource.ProbeHostKeyAsync("127.0.0.1", port, CancellationToken.None);
        Assert.True(pin?.StartsWith("SHA256:"), error);
        Assert.NotNull(type);

        var w = new WatchConfig { Source = SourceKind.Sftp, SftpHost = "127.0.0.1", SftpPort = port, SftpUser = user, SftpHostKey = pin };
        var src = SourceKit.FromStore(w, password);
        await SourceKit.Exercise(src, run, [run + "/a.txt", run + "/sub/b.txt"], "sftp a.txt", md5: false,
            run + "/a.txt", run + "/done/x/a.txt", run + "/sub/b.txt", run, [run + "/done/x/a.txt"]);
    }

    [Fact]
    public async Task WebDav_lists_reads_moves_and_deletes()
    {
        string dav = SourceKit.Env("BW_DAV"), user = SourceKit.Env("BW_DAV_USER"), password = SourceKit.Env("BW_DAV_PASSWORD");
        var run = "r" + Guid.NewGuid().ToString("N")[..8];
        using (var http = new HttpClient { BaseAddress = new Uri(dav) })
        {
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)));
            foreach (var folder in new[] { run + "/", run + "/sub/" })
                (await http.SendAsync(new HttpRequestMessage(new HttpMethod("MKCOL"), folder))).EnsureSuccessStatusCode();
            foreach (var k in new[] { "a b.txt", "sub/b.txt" })
                (await http.PutAsync(run + "/" + Uri.EscapeDataString(k).Replace("%2F", "/"), new StringContent("dav " + k))).EnsureSuccessStatusCode();
        }

        var w = new WatchConfig { Source = SourceKind.WebDav, WebDavUrl = dav.TrimEnd('/'), WebDavUser = user };
        var src = SourceKit.FromStore(w, password);
        await SourceKit.Exercise(src, run, [run + "/a b.txt", run + "/sub/b.txt"], "dav a b.txt", md5: false,
            run + "/a b.txt", run + "/done/x/a b.txt", run + "/sub/b.txt", run, [run + "/done/x/a b.txt"]);
    }

    [Fact]
    public async Task Refusals_name_what_is_missing_or_wrong()
    {
        SourceKit.NewDataFolder();
        string Problem(WatchConfig w)
        {
            Assert.Null(SourceFactory.CreateFromStore(w, out var problem));
            return problem;
        }
        var azure = new WatchConfig { Source = SourceKind.AzureBlob, AzureContainerUrl = "http://127.0.0.1:10000/devstoreaccount1/c" };
        Assert.Contains("No secret is saved under " + azure.SecretKey, Problem(azure));
        CredentialStore.Set(azure.SecretKey, "sv=x&sig=y");
        azure.AzureContainerUrl = "container";
        Assert.Contains("not a valid address", Problem(azure));

        var s3 = new WatchConfig { Source = SourceKind.AmazonS3, S3Bucket = "b" };
        CredentialStore.Set(s3.SecretKey, "secret");
        Assert.Contains(s3.KeyIdKey, Problem(s3));

        var dav = new WatchConfig { Source = SourceKind.WebDav, WebDavUrl = "ftp://127.0.0.1/dav/" };
        Assert.Contains("WebDAV address is not valid", Problem(dav));
        foreach (var kind in new[] { SourceKind.OneDrive, SourceKind.GoogleDrive, SourceKind.Dropbox })
            Assert.StartsWith("Not connected yet", Problem(new WatchConfig { Source = kind }));

        // A changed host key stops before anything is sent; an unconfirmed one never connects.
        var sftp = new WatchConfig { Source = SourceKind.Sftp, SftpHost = "127.0.0.1", SftpUser = SourceKit.Env("BW_SFTP_USER"),
            SftpPort = int.Parse(SourceKit.Env("BW_SFTP_PORT")), SftpHostKey = "SHA256:AAAA" };
        CredentialStore.Set(sftp.SecretKey, SourceKit.Env("BW_SFTP_PASSWORD"));
        var changed = await Assert.ThrowsAsync<SourceAuthException>(() => SourceKit.List(SourceFactory.CreateFromStore(sftp, out _), ""));
        Assert.Contains("host key changed", changed.Message);
        sftp.SftpHostKey = "";
        await Assert.ThrowsAsync<SourceAuthException>(() => SourceKit.List(SourceFactory.CreateFromStore(sftp, out _), ""));
    }
}

/// <summary>What the source tests share: a fresh data folder, the stored secret, the walk through a source.</summary>
internal static class SourceKit
{
    public static string Env(string name) => Environment.GetEnvironmentVariable(name)
        ?? throw new InvalidOperationException(name + " is not set: run `source tests/servers.sh` first.");

    public static void NewDataFolder() => Environment.SetEnvironmentVariable("BUCKETWATCH_DATA",
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bw-src-" + Guid.NewGuid().ToString("N"))).FullName);

    /// <summary>Saves the secret through the credential store and builds the source from the store.</summary>
    public static IObjectSource FromStore(WatchConfig w, string secret, string keyId = null)
    {
        NewDataFolder();
        CredentialStore.Set(w.SecretKey, secret);
        if (keyId != null) CredentialStore.Set(w.KeyIdKey, keyId);
        var src = SourceFactory.CreateFromStore(w, out var problem);
        Assert.True(src != null, problem);
        return src;
    }

    public static async Task<List<RemoteObject>> List(IObjectSource src, string prefix)
    {
        var all = new List<RemoteObject>();
        await foreach (var o in src.ListAsync(prefix, CancellationToken.None)) all.Add(o);
        return all.OrderBy(o => o.Key, StringComparer.Ordinal).ToList();
    }

    public static async Task<(string Text, byte[] Md5, byte[] Expected)> Read(IObjectSource src, RemoteObject o)
    {
        await using var d = await src.OpenReadAsync(o, CancellationToken.None);
        using var mem = new MemoryStream();
        await d.Content.CopyToAsync(mem);
        return (Encoding.UTF8.GetString(mem.ToArray()), MD5.HashData(mem.ToArray()), d.ExpectedMd5);
    }

    /// <summary>Lists under the prefix, reads the first file, moves one and deletes another, then lists the rest.</summary>
    public static async Task Exercise(IObjectSource src, string prefix, string[] keys, string text, bool md5,
        string move, string moveTo, string delete, string afterPrefix, string[] after)
    {
        var found = await List(src, prefix);
        Assert.Equal(keys, found.Select(o => o.Key));
        Assert.All(found, o => Assert.True(o.Size > 0 && o.ModifiedUtc > DateTime.UtcNow.AddHours(-1), o.Key));
        var (read, hash, expected) = await Read(src, found[0]);
        Assert.Equal(text, read);
        if (md5) Assert.Equal(hash, expected);
        await src.MoveAsync(found.Single(o => o.Key == move), moveTo, CancellationToken.None);
        await src.DeleteAsync(found.Single(o => o.Key == delete), CancellationToken.None);
        Assert.Equal(after, (await List(src, afterPrefix)).Select(o => o.Key));
        (src as IDisposable)?.Dispose();
    }
}
