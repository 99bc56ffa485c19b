using BucketWatch.Core.Config;
using BucketWatch.Core.Engine;

namespace BucketWatch.Core.Tests;

/// <summary>The engine as the service runs it, over the given settings and behind the test's gate, until
/// the test is done with it.</summary>
internal sealed class EngineRun : IAsyncDisposable
{
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _running;

    public EngineRun(Settings settings, ILicenseGate gate = null)
    {
        settings.Save();
        _running = new WatchEngine(gate ?? new TestGate(), "9.9.9-test").RunAsync(_stop.Token);
    }

    /// <summary>Waits up to 30 s for the condition; the status file is in the message when it never holds.</summary>
    public async Task Until(Func<bool> done)
    {
        for (var i = 0; !done(); i++, await Task.Delay(100))
        {
            if (_running.IsCompleted) await _running;
            if (i == 300) throw new TimeoutException("Never reached. The status: " + (File.Exists(Paths.StatusFile) ? File.ReadAllText(Paths.StatusFile) : "none"));
        }
    }

    public async Task<ServiceStatus> Status(Func<ServiceStatus, bool> ok)
    {
        ServiceStatus status = null;
        await Until(() => (status = StatusFile.Read()) != null && ok(status));
        return status;
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        try { await _running; }
        catch (OperationCanceledException) { }
    }
}

internal sealed class TestGate : ILicenseGate
{
    public bool Run { get; set; } = true;
    public bool Process { get; init; } = true;
    public bool IsAllowedToRun => Run;
    public string StatusText => Run ? "Licensed (test)" : "No license (test)";
    public bool ProcessAllowed(SourceKind kind) => Process;
}
