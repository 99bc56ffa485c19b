namespace BucketWatch.Core.Config;

/// <summary>Where a watch takes its files from. The dialog lists them in this order and casts
/// its combo index to the value, so the values run 0, 1, 2 and so on.</summary>
public enum SourceKind
{
    AzureBlob,
    AmazonS3,
    Sftp,
    WebDav,
    OneDrive,
    GoogleDrive,
    Dropbox,
}

public static class SourceKinds
{
    public static string Label(SourceKind kind) => kind switch
    {
        SourceKind.AzureBlob => "Azure Blob Storage",
        SourceKind.AmazonS3 => "Amazon S3 or S3-compatible",
        SourceKind.Sftp => "SFTP",
        SourceKind.WebDav => "WebDAV",
        SourceKind.OneDrive => "OneDrive / SharePoint",
        SourceKind.GoogleDrive => "Google Drive",
        SourceKind.Dropbox => "Dropbox",
        _ => kind.ToString(),
    };

    /// <summary>Connected with a browser sign-in rather than a typed secret.</summary>
    public static bool IsOAuth(SourceKind kind) => kind is SourceKind.OneDrive or SourceKind.GoogleDrive or SourceKind.Dropbox;

    /// <summary>SFTP, WebDAV and the cloud drives: a program step after them needs the Cloud Drives add-on.</summary>
    public static bool IsCloudDrive(SourceKind kind) => kind is not (SourceKind.AzureBlob or SourceKind.AmazonS3);

    /// <summary>Folders on a server or drive rather than key prefixes in a bucket.</summary>
    public static bool IsPathLike(SourceKind kind) => kind is not (SourceKind.AzureBlob or SourceKind.AmazonS3);
}

public enum StartFrom { Now, EverythingAlready }

public enum SourceAction { Leave = 0, Delete = 1, MoveToPrefix = 2 }

public enum ProcessKind { Program, Webhook }

public enum ProcessMode { PerFile, PerBatch }
