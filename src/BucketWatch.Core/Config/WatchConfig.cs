using System.Text.Json.Serialization;

namespace BucketWatch.Core.Config;

/// <summary>One watch: the source, where the files go and what runs after a download.</summary>
public sealed class WatchConfig
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public SourceKind Source { get; set; }
    public string AzureContainerUrl { get; set; } = "";
    public string S3Bucket { get; set; } = "";
    public string S3Region { get; set; } = "us-east-1";
    public string S3ServiceUrl { get; set; } = "";
    public string SftpHost { get; set; } = "";
    public int SftpPort { get; set; } = 22;
    public string SftpUser { get; set; } = "";
    public string SftpHostKey { get; set; } = "";
    public string WebDavUrl { get; set; } = "";
    public string WebDavUser { get; set; } = "";
    public string CloudSite { get; set; } = "";
    public string CloudLibrary { get; set; } = "";
    public string OAuthAccount { get; set; } = "";
    public string Prefix { get; set; } = "";
    public string Pattern { get; set; } = "";
    public string TargetFolder { get; set; } = "";
    public int PollSeconds { get; set; } = 60;
    public bool KeepSubfolders { get; set; } = true;
    public StartFrom StartFrom { get; set; }
    public SourceAction AfterDownload { get; set; }
    public string MoveToPrefix { get; set; } = "";
    public ProcessSettings Process { get; init; } = new();

    // The keys the secrets are stored under: the same strings `bucketwatch-svc secret ...` writes.
    [JsonIgnore] public string SecretKey => $"watch:{Id}:secret";
    [JsonIgnore] public string KeyIdKey => $"watch:{Id}:keyid";
    [JsonIgnore] public string PassphraseKey => $"watch:{Id}:passphrase";
    [JsonIgnore] public string WebhookKey => $"watch:{Id}:webhook";
    [JsonIgnore] public string OAuthKey => $"watch:{Id}:oauth";

    /// <summary>The prefix as the source's keys start: no leading slash, and for folders a trailing one.</summary>
    [JsonIgnore] public string EffectivePrefix => Normalize(Prefix, SourceKinds.IsPathLike(Source));

    /// <summary>The prefix files are moved to, always a folder ("done/").</summary>
    [JsonIgnore] public string EffectiveMoveToPrefix => Normalize(MoveToPrefix, true);

    private static string Normalize(string prefix, bool folder)
    {
        var p = (prefix ?? "").Trim().Replace('\\', '/').TrimStart('/');
        return folder && p.Length > 0 && !p.EndsWith("/", StringComparison.Ordinal) ? p + "/" : p;
    }
}

/// <summary>What runs after a download: a program or a webhook, per file or per batch.</summary>
public sealed class ProcessSettings
{
    public bool Enabled { get; set; }
    public ProcessKind Kind { get; set; }
    public ProcessMode Mode { get; set; }
    public bool Wait { get; set; } = true;
    public string Command { get; set; } = "";
    public List<string> Arguments { get; set; } = ["{file}"];
    public string WorkingFolder { get; set; } = "";
    public int TimeoutSeconds { get; set; } = 300;
}
