using BucketWatch.Core.Config;

namespace BucketWatch.Core.Engine;

/// <summary>The engine's view of the license: whether the watches may run, and whether a program
/// or webhook step may run after a download from this kind of source.</summary>
public interface ILicenseGate
{
    bool IsAllowedToRun { get; }
    string StatusText { get; }
    bool ProcessAllowed(SourceKind kind);
}
