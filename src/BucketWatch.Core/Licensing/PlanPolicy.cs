namespace BucketWatch.Core.Licensing;

/// <summary>What the current plan allows, for the window.</summary>
public static class PlanPolicy
{
    internal const string CloudDrivesAddOn = "CloudDrives";

    /// <summary>A program or webhook step after a download: the Pro plan.</summary>
    public static bool CurrentProcessAllowed()
    {
        // The window does not go through the service's start: read the saved license here.
        AppLicense.Initialize();
        return AppLicense.HasPro;
    }
}
