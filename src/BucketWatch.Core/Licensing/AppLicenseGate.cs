using BucketWatch.Core.Config;
using BucketWatch.Core.Engine;

namespace BucketWatch.Core.Licensing;

/// <summary>The engine's view of the license: the watches run with a valid license or trial; a
/// program or webhook step needs the Pro plan, and after SFTP, WebDAV and cloud drives also the
/// Cloud Drives add-on.</summary>
public sealed class AppLicenseGate : ILicenseGate
{
    /// <summary>Reads the saved license again on each check, so one taken with
    /// `bucketwatch-svc license …` reaches the running service.</summary>
    public bool IsAllowedToRun
    {
        get
        {
            AppLicense.Initialize();
            return AppLicense.IsAllowedToRun;
        }
    }

    public string StatusText => AppLicense.StatusText();

    public bool ProcessAllowed(SourceKind kind) =>
        AppLicense.HasPro && (!SourceKinds.IsCloudDrive(kind) || AppLicense.HasAddOn(PlanPolicy.CloudDrivesAddOn));
}
