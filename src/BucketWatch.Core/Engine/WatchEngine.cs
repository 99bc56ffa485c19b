using System.Text.Json;
using BucketWatch.Core.Alerts;
using BucketWatch.Core.Config;
using BucketWatch.Core.Processes;
using BucketWatch.Core.Sources;
using Serilog;

namespace BucketWatch.Core.Engine;

/// <summary>
/// Runs the watches of the settings file (read again when it changes): each watch's cycle every
/// PollSeconds while the license allows it, and the status file with a heartbeat for `status`.
/// A watch whose source cannot be built shows why and is tried again at its next check.
/// </summary>
public sealed class WatchEngine(ILicenseGate gate, string version)
{
    private const string PausedText = "paused: no valid license";
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan HeartbeatEvery = TimeSpan.FromSeconds(30);

    private readonly ActivityLog _activity = new();
    private readonly IAlertSink _alerts = new LogAlertSink();
    private readonly IProcessRunner _process = new ProcessRunner();
    private readonly Dictionary<string, Slot> _slots = new(StringComparer.Ordinal);
    private Settings _settings = new();
    private (DateTime, long)? _settingsStamp;
    private string? _settingsProblem;
    private bool? _allowed;

    public async Task RunAsync(CancellationToken ct)
    {
        Paths.EnsureAll();
        var lastStatus = DateTime.MinValue;
        try
        {
            while (true)
            {
                var (allowed, changed) = Refresh();
                foreach (var slot in _slots.Values)
                {
                    if (slot.Running is { IsCompleted: true })
                    {
                        slot.Running = null;
                        changed = true;
                    }
                    if (allowed && slot.Running == null && DateTime.UtcNow >= slot.NextPollUtc)
                        slot.Running = RunSlotAsync(slot, ct);
                }
                if (changed || DateTime.UtcNow - lastStatus >= HeartbeatEvery)
                {
                    WriteStatus(allowed);
                    lastStatus = DateTime.UtcNow;
                }
                await Task.Delay(Tick, ct).ConfigureAwait(false);
            }
        }
        finally
        {
            try { await Task.WhenAll(_slots.Values.Select(s => s.Running ?? Task.CompletedTask)).ConfigureAwait(false); }
            catch (OperationCanceledException) { }
            foreach (var slot in _slots.Values) slot.Dispose();
        }
    }

    /// <summary>Asks the gate and reads the settings again when the file changed.</summary>
    private (bool Allowed, bool Changed) Refresh()
    {
        var allowed = gate.IsAllowedToRun;
        var changed = allowed != _allowed;
        if (changed)
        {
            if (allowed) Log.Information("The license allows running: {License}", gate.StatusText);
            else Log.Warning("The watches are paused: {License}", gate.StatusText);
            _allowed = allowed;
        }
        var file = new FileInfo(Paths.SettingsFile);
        (DateTime, long) stamp = file.Exists ? (file.LastWriteTimeUtc, file.Length) : (DateTime.MinValue, -1);
        if (stamp == _settingsStamp) return (allowed, changed);
        _settingsStamp = stamp;
        try
        {
            _settings = Settings.Load();
            _settingsProblem = null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _settingsProblem = "The settings file could not be read, so the watches run as before: " + WatchRunner.Describe(ex);
            Log.Error(ex, "The settings file could not be read");
            return (allowed, true);
        }
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var w in _settings.Watches)
        {
            ids.Add(w.Id);
            var json = JsonSerializer.Serialize(w, Settings.Json);
            _slots.TryGetValue(w.Id, out var old);
            if (old?.Json == json) continue;
            _slots[w.Id] = new Slot(w, json) { Previous = old?.Retire() };
            Log.Information("Watch {Watch} {Action}", w.Name, old == null ? "loaded" : "changed");
        }
        foreach (var id in _slots.Keys.Where(id => !ids.Contains(id)).ToList())
        {
            _slots[id].Retire();
            _slots.Remove(id);
        }
        return (allowed, true);
    }

    /// <summary>One cycle of one watch, building its source first where that has not worked yet.</summary>
    private async Task RunSlotAsync(Slot slot, CancellationToken ct)
    {
        if (slot.Previous is { } previous)
        {
            slot.Previous = null;
            await previous.ConfigureAwait(false); // the watch's old settings finish their cycle first
        }
        var w = slot.Watch;
        slot.NextPollUtc = DateTime.UtcNow.AddSeconds(Math.Max(1, w.PollSeconds));
        try
        {
            // A secret or sign-in saved since the source was built (`bucketwatch-svc secret`, the
            // dialog) builds it again, as a change of the watch's settings does.
            var secrets = StoredSecrets(w);
            if (slot.Source != null && secrets != slot.Secrets)
            {
                Log.Information("Watch {Watch}: its saved secret or sign-in changed", w.Name);
                slot.Dispose();
                (slot.Source, slot.Runner) = (null, null);
            }
            slot.Secrets = secrets;
            if (slot.Runner == null)
            {
                string? problem = null;
                slot.Source ??= SourceFactory.CreateFromStore(w, out problem);
                if (slot.Source == null)
                {
                    slot.Problem = problem ?? "The source could not be set up.";
                    Log.Warning("Watch {Watch} cannot start: {Problem}", w.Name, slot.Problem);
                    return;
                }
                slot.Runner = new WatchRunner(w, slot.Source, new StateStore(w.Id), _activity, _alerts, _process,
                    () => CredentialStore.TryGet(w.WebhookKey, out _), () => _settings.Alerts, () => gate.ProcessAllowed(w.Source));
            }
            slot.Problem = null;
            await slot.Runner.RunCycleAsync(ct).ConfigureAwait(false);
            // A sign-in the source renewed and rotated in this cycle is its own, not a new one.
            if (SourceKinds.IsOAuth(w.Source)) slot.Secrets = StoredSecrets(w);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            slot.Problem = WatchRunner.Describe(ex);
            Log.Error(ex, "Watch {Watch}: the check failed", w.Name);
        }
        finally
        {
            // Taken here, between cycles, as the runner's state is not read while a cycle changes it.
            var status = slot.Runner?.ToStatus(slot.NextPollUtc)
                ?? new WatchStatus { Id = w.Id, Name = w.Name, State = WatchRunState.Error, NextPollUtc = slot.NextPollUtc };
            status.LastError = slot.Problem ?? status.LastError;
            slot.Status = status;
        }
    }

    /// <summary>What the stores hold for the watch's source: its secrets and its sign-in.</summary>
    private static string StoredSecrets(WatchConfig w) => string.Join("\n",
        new[] { w.SecretKey, w.KeyIdKey, w.PassphraseKey }.Select(key => CredentialStore.TryGet(key, out _))
            .Append(CredentialStore.TryGet(w.OAuthKey, out _, Paths.TokensFile)));

    private void WriteStatus(bool allowed)
    {
        var watches = _slots.Values.Select(s =>
        {
            var st = s.Status ?? new WatchStatus { Id = s.Watch.Id, Name = s.Watch.Name, State = WatchRunState.Starting };
            if (s.Running is { IsCompleted: false } && s.Runner != null) st.State = s.Runner.RunState;
            st.StateText = !allowed ? PausedText
                : s.Runner == null && s.Problem != null ? "not started; tried again at the next check"
                : "";
            return st;
        }).ToList();
        var notice = !allowed
            ? "The watches are paused until a valid license is in place (bucketwatch-svc license trial, activate or import)."
            : null;
        if (_settingsProblem != null) notice = notice == null ? _settingsProblem : notice + " " + _settingsProblem;
        try
        {
            StatusFile.Write(new ServiceStatus
            {
                Version = version,
                HeartbeatUtc = DateTime.UtcNow,
                LicenseOk = allowed,
                LicenseText = gate.StatusText,
                Watches = watches,
                Notice = notice,
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warning("The status file could not be written ({Error})", ex.Message);
        }
    }

    /// <summary>One watch as the settings give it, with its source and runner once built.</summary>
    private sealed class Slot(WatchConfig watch, string json)
    {
        public WatchConfig Watch { get; } = watch;
        public string Json { get; } = json;
        public IObjectSource? Source { get; set; }
        public string? Secrets { get; set; }
        public WatchRunner? Runner { get; set; }
        public string? Problem { get; set; }
        public WatchStatus? Status { get; set; }
        public DateTime NextPollUtc { get; set; }
        public Task? Running { get; set; }
        public Task? Previous { get; set; }

        /// <summary>Frees the source once the running cycle (if any) is over; that task is returned.</summary>
        public Task Retire()
        {
            var running = Running ?? Task.CompletedTask;
            return running.ContinueWith(_ => Dispose(), CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }

        public void Dispose() => (Source as IDisposable)?.Dispose();
    }
}
