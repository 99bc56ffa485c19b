using BucketWatch.Core;
using BucketWatch.Core.Config;
using Xunit;

namespace BucketWatch.Core.Tests;

public sealed class SyncFoldersTests
{
    [Fact]
    public void A_download_folder_inside_the_kinds_own_sync_folder_is_found()
    {
        var oneDrive = Path.Combine(Path.GetTempPath(), "bw-onedrive-" + Guid.NewGuid().ToString("N"));
        var old = Environment.GetEnvironmentVariable("OneDrive");
        Environment.SetEnvironmentVariable("OneDrive", oneDrive);
        try
        {
            Assert.True(SyncFolders.IsInsideSyncFolder(Path.Combine(oneDrive, "Incoming"), SourceKind.OneDrive));
            Assert.True(SyncFolders.IsInsideSyncFolder(oneDrive, SourceKind.OneDrive));
            Assert.False(SyncFolders.IsInsideSyncFolder(oneDrive + "-other", SourceKind.OneDrive));
            Assert.False(SyncFolders.IsInsideSyncFolder(Path.Combine(oneDrive, "Incoming"), SourceKind.AmazonS3));
        }
        finally { Environment.SetEnvironmentVariable("OneDrive", old); }
    }
}
