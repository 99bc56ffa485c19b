/*
 * Runs one polling cycle of a single watch against an object source and keeps a persisted per-key
 * record of what was seen, downloaded, processed and changed at the source. RunCycleAsync drives
 * the order: it lists, records an outage or recovers from one, takes a baseline, marks new or
 * changed versions as pending, downloads, runs the configured process, then deletes or moves the
 * source copy and prunes old entries. Each stage only picks up entries the previous stage
 * finished, and each SeenEntry reuses Attempts, LastError, NextAttemptUtc and Alerted for whatever
 * stage it is in. State is saved after every step that must survive a stop. Failures back off per
 * entry and raise one alert per problem, with a resolving alert under the same key once the step
 * succeeds.
 */
using BucketWatch.Core.Alerts;
using BucketWatch.Core.Config;
using BucketWatch.Core.Processes;
using BucketWatch.Core.Sources;
using Serilog;

namespace BucketWatch.Core.Engine;

/// <summary>
/// Checks one watch: lists the bucket, downloads what is new (or has changed), runs the process
/// once it is there, removes the bucket's copy if the watch is set up to, and saves the state. One
/// instance per watch.
/// Nothing in the bucket is changed unless its own download succeeded, and never before the
/// process is done. Files are never deleted or changed in the bucket just because the process failed.
/// </summary>
public sealed class WatchRunner
{
    private readonly WatchConfig _w;
    private readonly IObjectSource _source;
    private readonly StateStore _store;
    private readonly ActivityLog _activity;
    private readonly IAlertSink _alerts;
    private readonly IProcessRunner _process;
    /// <summary>
    /// These settings are read through delegates on every use, so a change to the webhook, the
    /// alert threshold or the process permission takes effect on the next cycle without building a
    /// new runner.
    /// </summary>
    private readonly Func<string?> _webhookUrl;
    private readonly Func<AlertSettings> _alertSettings;
    private readonly Func<bool> _processAllowed;
    /// <summary>
    /// Every timestamp comes from this clock; the constructor falls back to DateTime.UtcNow, so all
    /// stored times are UTC.
    /// </summary>
    private readonly Func<DateTime> _now;
    /// <summary>
    /// Set by the first CheckStartGapAsync call, so the downtime check runs only once per instance.
    /// </summary>
    private bool _gapChecked;
    /// <summary>
    /// These two flags keep the plan notice and the read-only notice to one activity entry per
    /// instance instead of one per cycle.
    /// </summary>
    private bool _processNoticeLogged;
    private bool _changeNoticeLogged;
    /// <summary>
    /// The last note the source reported; ListAsync adds an activity entry only when the note
    /// changes to a new non-null value.
    /// </summary>
    private string? _lastListingNote;
    /// <summary>The versions of the previous listing, filled on every cycle. Used by sources that
    /// need a stable listing. Empty before the first listing.</summary>
    private Dictionary<string, string> _previousVersions = new(StringComparer.Ordinal);

    /// <summary>
    /// Set at each stage of RunCycleAsync and read by ToStatus.
    /// </summary>
    public WatchRunState RunState { get; private set; } = WatchRunState.Starting;

    public WatchRunner(WatchConfig watch, IObjectSource source, StateStore store,
        ActivityLog activity, IAlertSink alerts, IProcessRunner process,
        Func<string?> webhookUrl, Func<AlertSettings> alertSettings,
        Func<bool> processAllowed, Func<DateTime>? now = null)
    {
        _w = watch;
        _source = source;
        _store = store;
        _activity = activity;
        _alerts = alerts;
        _process = process;
        _webhookUrl = webhookUrl;
        _alertSettings = alertSettings;
        _processAllowed = processAllowed;
        _now = now ?? (() => DateTime.UtcNow);
        // State is loaded once here and then changed in place; only _store.Save writes it back.
        State = store.Load();
    }

    public WatchState State { get; }
    /// <summary>
    /// Counted in memory only, so it starts at zero with every new instance.
    /// </summary>
    public int DownloadedSinceStart { get; private set; }

    /// <summary>
    /// Never below 1, so a setting of 0 or less still means the first failure alerts.
    /// </summary>
    private int AlertAfter => Math.Max(1, _alertSettings().AlertAfterFailures);

    /// <summary>How long the bucket must have been unreadable before that counts as a gap: at least
    /// five minutes and at least three poll intervals.</summary>
    private TimeSpan GapAfter => TimeSpan.FromSeconds(Math.Max(300, 3 * Math.Max(15, _w.PollSeconds)));

    /// <summary>
    /// Any exception from listing is handled here and ends the cycle early with Error set, while
    /// exceptions from later stages propagate. The order of the stages matters: the baseline must
    /// come before MarkNew so that files skipped by StartFrom.Now are not turned into pending
    /// entries, and _previousVersions is replaced only after HoldBackUnstable has compared against
    /// the last cycle's listing.
    /// </summary>
    public async Task<CycleResult> RunCycleAsync(CancellationToken ct)
    {
        var now = _now();
        // Uses LastPollUtc from the loaded state before this cycle overwrites it.
        await CheckStartGapAsync(now, ct).ConfigureAwait(false);
        RunState = WatchRunState.Polling;

        List<RemoteObject> listing;
        try
        {
            listing = await ListAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // The filter lets an OperationCanceledException escape only when this cycle's token
            // was cancelled; any other cancellation, such as a timeout inside the source, counts
            // as a failed poll.
            await PollFailedAsync(now, ex, ct).ConfigureAwait(false);
            RunState = WatchRunState.Error;
            return new CycleResult(0, 0, Error: true);
        }

        await PollSucceededAsync(now, ct).ConfigureAwait(false);
        RunState = WatchRunState.Working;

        // Keys are compared ordinally and must be unique in the listing, since ToDictionary throws
        // on a duplicate key.
        var byKey = listing.ToDictionary(o => o.Key, StringComparer.Ordinal);
        if (!State.Baselined) Baseline(listing, now);
        // The baseline sees the full listing, but only the stable part of it can become pending.
        MarkNew(HoldBackUnstable(listing), now);
        _previousVersions = listing.ToDictionary(o => o.Key, o => o.Version, StringComparer.Ordinal);

        // Each of these three stages reads State.Items together with byKey, so a file missing from
        // this listing is neither downloaded nor processed nor changed at the source in this
        // cycle.
        var (downloaded, failures) = await DownloadPendingAsync(byKey, now, ct).ConfigureAwait(false);
        await RunProcessesAsync(byKey, ct).ConfigureAwait(false);
        await ApplySourceActionsAsync(byKey, ct).ConfigureAwait(false);
        Prune(byKey, now);
        _store.Save(State);
        RunState = State.PollFailures > 0 ? WatchRunState.Error : WatchRunState.Watching;
        return new CycleResult(downloaded, failures, false);
    }

    /// <summary>
    /// Filters the source listing to the watch: the key must begin with the prefix, must not
    /// already sit under the move-to prefix when files are moved, and its Name must match the
    /// pattern.
    /// </summary>
    private async Task<List<RemoteObject>> ListAsync(CancellationToken ct)
    {
        var match = PatternMatcher.Build(_w.Pattern);
        var result = new List<RemoteObject>();
        var prefix = _w.EffectivePrefix;
        await foreach (var o in _source.ListAsync(prefix, ct).ConfigureAwait(false))
        {
            if (prefix.Length > 0 && !o.Key.StartsWith(prefix, StringComparison.Ordinal)) continue;
            // Without this skip a file moved under the target prefix could be listed again and
            // downloaded a second time when that prefix lies inside the watched prefix.
            if (_w.AfterDownload == SourceAction.MoveToPrefix && _w.EffectiveMoveToPrefix.Length > 0
                && o.Key.StartsWith(_w.EffectiveMoveToPrefix, StringComparison.Ordinal)) continue;
            if (match(o.Name)) result.Add(o);
        }
        if (_source.ListingNote != _lastListingNote)
        {
            _lastListingNote = _source.ListingNote;
            if (_lastListingNote != null)
                _activity.Add(new ActivityEvent { TimeUtc = _now(), Watch = _w.Name, Kind = ActivityKind.Info, Message = _lastListingNote });
        }
        return result;
    }

    /// <summary>For sources that need a stable listing, a file is only taken once it shows the same
    /// version as in the previous listing or in the state; until then it is left to a later cycle.</summary>
    private List<RemoteObject> HoldBackUnstable(List<RemoteObject> listing)
    {
        // Example for a source that needs a stable listing: a file first listed at version v1 is
        // held back; if the next listing shows v1 again, it passes through the _previousVersions
        // check. A file listed as v1 and then v2 is held back once more, until v2 shows up twice
        // in a row.
        if (!_source.NeedsStableListing) return listing;
        return listing.Where(o =>
            (_previousVersions.TryGetValue(o.Key, out var v) && v == o.Version)
            || (State.Items.TryGetValue(o.Key, out var e) && e.Version == o.Version)).ToList();
    }

    /// <summary>
    /// The gap is measured from the last poll stored before this process started to the start of
    /// the first cycle.
    /// </summary>
    private async Task CheckStartGapAsync(DateTime now, CancellationToken ct)
    {
        if (_gapChecked) return;
        _gapChecked = true;
        // Example: PollSeconds 60 gives GapAfter = max(300, 3·60) = 300 s, so a last poll 10
        // minutes ago is recorded as a gap and a last poll 4 minutes ago is not.
        if (State.LastPollUtc is { } last && now - last > GapAfter)
            await RecordGapAsync(last, now, "BucketWatch was not running (service stopped, computer off or paused). "
                + "New files that arrived in this time were picked up at the first check afterwards, but nothing was watching, "
                + "so deleted or replaced files in this stretch may be missing.", ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Adds the gap to the state, the activity log and an alert. The alert key includes the start
    /// time, so each gap is raised as its own alert.
    /// </summary>
    private async Task RecordGapAsync(DateTime from, DateTime to, string reason, CancellationToken ct)
    {
        var record = new GapRecord { FromUtc = from, ToUtc = to, Reason = reason };
        State.Gaps.Add(record);
        // Keeps only the 50 newest gaps by removing the oldest from the front of the list.
        if (State.Gaps.Count > 50) State.Gaps.RemoveRange(0, State.Gaps.Count - 50);
        _activity.Add(new ActivityEvent { TimeUtc = to, Watch = _w.Name, Kind = ActivityKind.Gap, Message = record.Text });
        await _alerts.RaiseAsync(new AlertMessage
        {
            Key = $"gap:{_w.Id}:{from:O}",
            Watch = _w.Name,
            Title = $"Gap in the watch '{_w.Name}'",
            Body = record.Text,
            TimeUtc = to,
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Called for every failed listing. This saves the state itself because RunCycleAsync returns
    /// before its own save.
    /// </summary>
    private async Task PollFailedAsync(DateTime now, Exception ex, CancellationToken ct)
    {
        State.PollFailures++;
        State.LastPollUtc = now;
        var authProblem = ex is SourceAuthException;
        // The access hint is added only for Azure Blob and Amazon S3 sources and only when the
        // exception is not already a SourceAuthException.
        State.LastError = Describe(ex) + (!authProblem && _w.Source is SourceKind.AzureBlob or SourceKind.AmazonS3 ? AccessHint(ex) : "");
        // Set once per outage: the first failure stores the last success time, or now if there was
        // none, and later failures keep that value.
        State.OutageStartUtc ??= State.LastSuccessUtc ?? now;
        var noun = SourceKinds.IsCloudDrive(_w.Source) ? "source" : "bucket";
        Log.Warning("Watch {Watch}: the {Noun} could not be read ({Error})", _w.Name, noun, State.LastError);
        _activity.Add(new ActivityEvent { TimeUtc = now, Watch = _w.Name, Kind = ActivityKind.DownloadFailed,
            Message = $"The {noun} could not be read: {State.LastError}" });
        // An auth failure alerts at once. Other failures alert once the count reaches AlertAfter.
        // PollAlerted limits this to one alert per outage.
        if ((State.PollFailures >= AlertAfter || authProblem) && !State.PollAlerted)
        {
            State.PollAlerted = true;
            await _alerts.RaiseAsync(new AlertMessage
            {
                Key = "poll:" + _w.Id,
                Watch = _w.Name,
                Title = authProblem ? $"Watch '{_w.Name}' needs your attention" : $"Watch '{_w.Name}' cannot read its {noun}",
                Body = authProblem
                    ? State.LastError.TrimEnd('.', ' ') + ". Nothing is being downloaded until this is fixed."
                    : $"{State.PollFailures} checks in a row failed. Last error: {State.LastError.TrimEnd('.', ' ')}. "
                      + "Nothing is being downloaded until this works again.",
                TimeUtc = now,
            }, ct).ConfigureAwait(false);
        }
        _store.Save(State);
    }

    /// <summary>
    /// Closes an outage. If the outage lasted longer than GapAfter, it is recorded as a gap from
    /// OutageStartUtc. A resolving alert is sent only if a failure alert went out.
    /// </summary>
    private async Task PollSucceededAsync(DateTime now, CancellationToken ct)
    {
        if (State.PollFailures > 0)
        {
            var from = State.OutageStartUtc ?? now;
            if (now - from > GapAfter)
                await RecordGapAsync(from, now, "BucketWatch could not read the bucket (" + State.LastError + ").", ct).ConfigureAwait(false);
            if (State.PollAlerted)
                await _alerts.RaiseAsync(new AlertMessage
                {
                    Key = "poll:" + _w.Id,
                    Watch = _w.Name,
                    Title = $"Watch '{_w.Name}' can read its {(SourceKinds.IsCloudDrive(_w.Source) ? "source" : "bucket")} again",
                    Body = "The checks work again.",
                    Resolved = true,
                    TimeUtc = now,
                }, ct).ConfigureAwait(false);
        }
        // These resets run on every successful poll, so the next failure starts counting from one
        // again.
        State.PollFailures = 0;
        State.PollAlerted = false;
        State.OutageStartUtc = null;
        State.LastError = null;
        State.LastPollUtc = now;
        State.LastSuccessUtc = now;
    }

    /// <summary>
    /// Runs once per state, because Baselined is saved with it. With any StartFrom other than Now
    /// it only sets the flag, and MarkNew then makes every listed file pending.
    /// </summary>
    private void Baseline(List<RemoteObject> listing, DateTime now)
    {
        State.Baselined = true;
        if (_w.StartFrom != StartFrom.Now) return;
        // The entries are stored as Skipped with ProcessDone set, so the download, process and
        // source stages all leave them alone, and MarkNew treats them as already seen unless their
        // version later changes.
        foreach (var o in listing)
            State.Items[o.Key] = new SeenEntry { Version = o.Version, State = SeenState.Skipped, Size = o.Size, ProcessDone = true, LastSeenUtc = now };
        if (listing.Count > 0)
            _activity.Add(new ActivityEvent { TimeUtc = now, Watch = _w.Name, Kind = ActivityKind.Info,
                Message = $"Watch started from now: {listing.Count:N0} files already in the bucket are not downloaded." });
    }

    /// <summary>
    /// Adds an entry for an unseen key and resets an existing entry to pending when its version
    /// changed. An unchanged version only refreshes LastSeenUtc, which Prune relies on.
    /// </summary>
    private void MarkNew(List<RemoteObject> listing, DateTime now)
    {
        foreach (var o in listing)
        {
            if (!State.Items.TryGetValue(o.Key, out var e))
            {
                State.Items[o.Key] = new SeenEntry { Version = o.Version, State = SeenState.Pending, Size = o.Size, LastSeenUtc = now };
                continue;
            }
            e.LastSeenUtc = now;
            // A new version starts a clean retry history, including Alerted, so an alert about an
            // old version does not block one about the new version.
            if (e.Version != o.Version)
            {
                e.Version = o.Version;
                e.State = SeenState.Pending;
                e.Size = o.Size;
                e.Attempts = 0;
                e.LastError = null;
                e.NextAttemptUtc = null;
                e.ProcessDone = false;
                e.Alerted = false;
            }
        }
    }

    /// <summary>
    /// Returns (downloaded, failed) for this cycle. One failing file does not stop the others, but
    /// cancellation stops the loop.
    /// </summary>
    private async Task<(int, int)> DownloadPendingAsync(Dictionary<string, RemoteObject> byKey, DateTime now, CancellationToken ct)
    {
        int ok = 0, failed = 0;
        // A due entry is Pending or Failed, still listed, and past its NextAttemptUtc (null counts
        // as due). For sources that need a stable listing, its recorded version must also equal
        // the listed one. Files go oldest-modified first, with ties broken by key.
        var pending = State.Items
            .Where(kv => kv.Value.State is SeenState.Pending or SeenState.Failed)
            .Where(kv => byKey.ContainsKey(kv.Key) && (kv.Value.NextAttemptUtc ?? DateTime.MinValue) <= now
                && (!_source.NeedsStableListing || kv.Value.Version == byKey[kv.Key].Version))
            .OrderBy(kv => byKey[kv.Key].ModifiedUtc).ThenBy(kv => kv.Key, StringComparer.Ordinal).ToList();
        // Called only when at least one file is due for download in this cycle.
        if (pending.Count > 0) Downloader.CleanOrphans(_w.TargetFolder, now);

        foreach (var (key, entry) in pending)
        {
            ct.ThrowIfCancellationRequested();
            var obj = byKey[key];
            // When no path can be resolved, the failure is permanent: it alerts at once and is
            // retried after an hour instead of on the backoff.
            var path = TargetPath.Resolve(_w, obj, out var problem);
            if (path == null)
            {
                await FailDownloadAsync(key, entry, obj, problem ?? "No safe path.", permanent: true, ct).ConfigureAwait(false);
                failed++;
                continue;
            }
            try
            {
                // Only success changes the state to Downloaded. ProcessDone is cleared, so the
                // process runs for this copy even if it already ran for an earlier version.
                var bytes = await Downloader.DownloadAsync(_source, obj, path, _w.TargetFolder, ct).ConfigureAwait(false);
                entry.State = SeenState.Downloaded;
                entry.LocalPath = path;
                entry.DownloadedUtc = _now();
                entry.Size = bytes;
                entry.Attempts = 0;
                entry.LastError = null;
                entry.NextAttemptUtc = null;
                entry.ProcessDone = false;
                if (entry.Alerted)
                {
                    entry.Alerted = false;
                    await _alerts.RaiseAsync(new AlertMessage
                    {
                        Key = "file:" + _w.Id + ":" + key,
                        Watch = _w.Name,
                        Title = $"'{obj.Name}' was downloaded after earlier failures",
                        Body = key,
                        Resolved = true,
                        TimeUtc = _now(),
                    }, ct).ConfigureAwait(false);
                }
                DownloadedSinceStart++;
                ok++;
                _activity.Add(new ActivityEvent { TimeUtc = _now(), Watch = _w.Name, Kind = ActivityKind.Downloaded,
                    Key = key, Bytes = bytes, Message = $"Downloaded to {path}" });
                Log.Information("Watch {Watch}: downloaded {Key} ({Bytes} bytes)", _w.Name, key, bytes);
                // Saved after each file, so a stop during a later download does not download this
                // one again.
                _store.Save(State);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                await FailDownloadAsync(key, entry, obj, Describe(ex), permanent: false, ct).ConfigureAwait(false);
                failed++;
            }
        }
        return (ok, failed);
    }

    /// <summary>
    /// Records a download failure and schedules the retry. Example: the third transient failure
    /// gives Attempts 3 and a retry after 2 minutes. With AlertAfter 3 this raises the alert, and
    /// later failures stay silent until a success resolves it.
    /// </summary>
    private async Task FailDownloadAsync(string key, SeenEntry e, RemoteObject obj, string error, bool permanent, CancellationToken ct)
    {
        e.State = SeenState.Failed;
        e.Attempts++;
        e.LastError = error;
        e.NextAttemptUtc = _now() + (permanent ? TimeSpan.FromHours(1) : Backoff(e.Attempts));
        Log.Warning("Watch {Watch}: {Key} could not be downloaded (attempt {Attempt}): {Error}", _w.Name, key, e.Attempts, error);
        _activity.Add(new ActivityEvent { TimeUtc = _now(), Watch = _w.Name, Kind = ActivityKind.DownloadFailed, Key = key,
            Message = $"Attempt {e.Attempts}: {error}" });
        if (permanent || e.Attempts >= AlertAfter)
        {
            if (!e.Alerted)
            {
                e.Alerted = true;
                await _alerts.RaiseAsync(new AlertMessage
                {
                    Key = "file:" + _w.Id + ":" + key,
                    Watch = _w.Name,
                    Title = $"'{obj.Name}' could not be downloaded",
                    Body = $"{key}: {error} (attempt {e.Attempts}; BucketWatch keeps trying).",
                    TimeUtc = _now(),
                }, ct).ConfigureAwait(false);
            }
        }
        _store.Save(State);
    }

    /// <summary>
    /// True only when the watch has a process enabled and processing is currently allowed.
    /// </summary>
    private bool ProcessActive => _w.Process.Enabled && _processAllowed();

    /// <summary>
    /// Runs the process for downloaded files that have not been processed yet. When no process is
    /// active, those files are only marked done, which lets the source stage act on them.
    /// </summary>
    private async Task RunProcessesAsync(Dictionary<string, RemoteObject> byKey, CancellationToken ct)
    {
        var now = _now();
        if (_w.Process.Enabled && !_processAllowed() && !_processNoticeLogged)
        {
            _processNoticeLogged = true;
            _activity.Add(new ActivityEvent { TimeUtc = now, Watch = _w.Name, Kind = ActivityKind.Info,
                Message = SourceKinds.IsCloudDrive(_w.Source)
                    ? "Running a program or webhook after a download from SFTP, WebDAV or a cloud drive needs the Pro plan with the Cloud Drives add-on: this watch downloads files only. Upgrade at https://www.vendor.example/products_services."
                    : "Your plan downloads files only. Running a program or webhook after a download is part of the Pro plan: upgrade at https://www.vendor.example/products_services." });
        }
        // Collected before the active check so that both branches handle the same set of entries.
        var due = State.Items.Where(kv => kv.Value.State == SeenState.Downloaded && !kv.Value.ProcessDone).ToList();
        if (!ProcessActive)
        {
            foreach (var (_, e) in due) e.ProcessDone = true; // nothing to run after: nothing left to do
            return;
        }
        // A file is run only when its retry time has passed and its local copy still exists.
        // Otherwise the entry keeps ProcessDone false and is checked again in a later cycle.
        var items = due
            .Where(kv => (kv.Value.NextAttemptUtc ?? DateTime.MinValue) <= now && kv.Value.LocalPath != null && File.Exists(kv.Value.LocalPath))
            .OrderBy(kv => kv.Value.DownloadedUtc).ToList();
        if (items.Count == 0) return;

        // PerBatch passes every due file to a single run, oldest download first. Otherwise each
        // file gets its own run and its own success or failure.
        if (_w.Process.Mode == ProcessMode.PerBatch)
            await RunOnceAsync(items, ct).ConfigureAwait(false);
        else
            foreach (var item in items)
                await RunOnceAsync(new List<KeyValuePair<string, SeenEntry>>(1) { item }, ct).ConfigureAwait(false);
        _store.Save(State);
    }

    /// <summary>
    /// An exception from the runner becomes an unsuccessful result. On success every file in the
    /// run is marked processed; on failure each file is backed off and counted on its own, with one
    /// alert per file once AlertAfter is reached.
    /// </summary>
    private async Task RunOnceAsync(List<KeyValuePair<string, SeenEntry>> items, CancellationToken ct)
    {
        var files = items.Select(kv => new ProcessFile(kv.Value.LocalPath!, kv.Key, Path.GetFileName(kv.Value.LocalPath!))).ToList();
        ProcessResult result;
        try
        {
            // A webhook URL is fetched only for the Webhook kind; every other kind gets null.
            var webhook = _w.Process.Kind == ProcessKind.Webhook ? _webhookUrl() : null;
            result = await _process.RunAsync(_w, files, webhook, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            result = new ProcessResult(false, null, "", Describe(ex), false);
        }
        var what = files.Count == 1 ? files[0].Name : $"{files.Count} files";
        if (result.Success)
        {
            foreach (var (_, e) in items)
            {
                e.ProcessDone = true;
                e.Attempts = 0;
                e.LastError = null;
                e.NextAttemptUtc = null;
            }
            _store.Save(State); // a stop before the next file must not run this one again
            var text = result.FireAndForget ? $"Started for {what} (not waiting, so the result is not known)" : $"Finished for {what} (exit code {result.ExitCode})";
            _activity.Add(new ActivityEvent { TimeUtc = _now(), Watch = _w.Name, Kind = ActivityKind.ProcessOk,
                Key = files[0].Key, Message = Join(text, result.Output) });
            Log.Information("Watch {Watch}: process ok for {What}", _w.Name, what);
            foreach (var (key, e) in items.Where(i => i.Value.Alerted))
            {
                e.Alerted = false;
                await _alerts.RaiseAsync(new AlertMessage
                {
                    Key = "proc:" + _w.Id + ":" + key,
                    Watch = _w.Name,
                    Title = $"The program worked for '{Path.GetFileName(e.LocalPath)}' after earlier failures",
                    Body = key,
                    Resolved = true,
                    TimeUtc = _now(),
                }, ct).ConfigureAwait(false);
            }
            return;
        }
        // A failure in a batch run counts against every file in that batch.
        var error = result.Error ?? "The program failed.";
        foreach (var (key, e) in items)
        {
            e.Attempts++;
            e.LastError = error;
            // NextAttemptUtc was cleared by the successful download, so this backoff applies only
            // to processing and is checked by the filter in RunProcessesAsync.
            e.NextAttemptUtc = _now() + Backoff(e.Attempts);
            _activity.Add(new ActivityEvent { TimeUtc = _now(), Watch = _w.Name, Kind = ActivityKind.ProcessFailed,
                Key = key, Message = Join($"Attempt {e.Attempts}: {error}", result.Output) });
            Log.Warning("Watch {Watch}: process failed for {Key} (attempt {Attempt}): {Error}", _w.Name, key, e.Attempts, error);
            if (e.Attempts >= AlertAfter && !e.Alerted)
            {
                e.Alerted = true;
                await _alerts.RaiseAsync(new AlertMessage
                {
                    Key = "proc:" + _w.Id + ":" + key,
                    Watch = _w.Name,
                    Title = $"The program failed for '{Path.GetFileName(e.LocalPath)}'",
                    Body = $"{key}: {error} The file stays in {_w.TargetFolder} and the program is tried again (attempt {e.Attempts}).",
                    TimeUtc = _now(),
                }, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Deletes or moves the source copy for entries that are downloaded and processed, then marks
    /// them Done. Leave, or a key that is no longer listed, marks the entry Done without touching
    /// the source.
    /// </summary>
    private async Task ApplySourceActionsAsync(Dictionary<string, RemoteObject> byKey, CancellationToken ct)
    {
        // A program that runs without being waited for may still need the bucket's copy: leave it.
        // A source connected read-only is left where it is.
        var action = ProcessActive && !_w.Process.Wait ? SourceAction.Leave : _w.AfterDownload;
        // A source that cannot be changed turns Delete or Move into Leave, and the notice about it
        // is logged only once per instance.
        if (action != SourceAction.Leave && !_source.CanChange)
        {
            action = SourceAction.Leave;
            if (!_changeNoticeLogged)
            {
                _changeNoticeLogged = true;
                _activity.Add(new ActivityEvent { TimeUtc = _now(), Watch = _w.Name, Kind = ActivityKind.Info,
                    Message = SourceKinds.Label(_w.Source) + " is connected read-only, so files are left where they are after the download." });
            }
        }
        var now = _now();
        // The list is copied first because the loop changes entries while it runs.
        foreach (var (key, e) in State.Items.Where(kv => kv.Value.State == SeenState.Downloaded && kv.Value.ProcessDone).ToList())
        {
            // A NextAttemptUtc of null compares as not later than now, so entries that never
            // failed here go ahead. An entry with a different version than the listed object is
            // skipped, so its source copy is not changed.
            if (action == SourceAction.Leave || !byKey.TryGetValue(key, out var obj)) { e.State = SeenState.Done; continue; }
            // A newer version not yet taken (held back until its listing is stable) stays at the source.
            if (e.NextAttemptUtc > now || obj.Version != e.Version) continue;
            try
            {
                if (action == SourceAction.Delete)
                {
                    await _source.DeleteAsync(obj, ct).ConfigureAwait(false);
                }
                else
                {
                    // Example: prefix "in/", key "in/a/b.csv" and move-to prefix "done/" give the
                    // target "done/a/b.csv". A key outside the prefix keeps its full path under
                    // the target.
                    var target = _w.EffectiveMoveToPrefix;
                    if (target.Length == 0) throw new InvalidOperationException("No prefix to move the file to is set.");
                    var prefix = _w.EffectivePrefix;
                    var rest = prefix.Length > 0 && key.StartsWith(prefix, StringComparison.Ordinal) ? key[prefix.Length..] : key;
                    await _source.MoveAsync(obj, target.TrimEnd('/') + "/" + rest.TrimStart('/'), ct).ConfigureAwait(false);
                }
                e.State = SeenState.Done;
                e.Attempts = 0;
                e.LastError = null;
                _activity.Add(new ActivityEvent { TimeUtc = _now(), Watch = _w.Name, Kind = ActivityKind.SourceChanged,
                    Key = key, Message = action == SourceAction.Delete ? "Deleted from the bucket after the download" : $"Moved to {_w.MoveToPrefix} in the bucket" });
                if (e.Alerted)
                {
                    e.Alerted = false;
                    await _alerts.RaiseAsync(new AlertMessage
                    {
                        Key = "src:" + _w.Id + ":" + key,
                        Watch = _w.Name,
                        Title = $"'{Path.GetFileName(e.LocalPath ?? key)}' was {(action == SourceAction.Delete ? "deleted" : "moved")} in the bucket after earlier failures",
                        Body = key,
                        Resolved = true,
                        TimeUtc = _now(),
                    }, ct).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // On failure the entry stays Downloaded with ProcessDone set, so it is tried again
                // here after the backoff, and the process does not run again.
                e.Attempts++;
                e.LastError = Describe(ex);
                e.NextAttemptUtc = now + Backoff(e.Attempts);
                _activity.Add(new ActivityEvent { TimeUtc = _now(), Watch = _w.Name, Kind = ActivityKind.SourceChangeFailed,
                    Key = key, Message = $"Attempt {e.Attempts}: {e.LastError} (the file is downloaded; the bucket's copy was not changed)" });
                if (e.Attempts >= AlertAfter && !e.Alerted)
                {
                    e.Alerted = true;
                    await _alerts.RaiseAsync(new AlertMessage
                    {
                        Key = "src:" + _w.Id + ":" + key,
                        Watch = _w.Name,
                        Title = $"'{Path.GetFileName(e.LocalPath ?? key)}' could not be {(action == SourceAction.Delete ? "deleted" : "moved")} in the bucket",
                        Body = $"{key}: {e.LastError} Check that the access key or SAS may write. The file itself is downloaded.",
                        TimeUtc = _now(),
                    }, ct).ConfigureAwait(false);
                }
            }
        }
        _store.Save(State);
    }

    /// <summary>Keeps the state small: entries for files that left the bucket after being handled.</summary>
    private void Prune(Dictionary<string, RemoteObject> byKey, DateTime now)
    {
        // Only entries that are Done or Skipped, missing from the current listing, and last seen
        // more than 30 days ago are removed. Entries that are pending, failed or still downloaded
        // are always kept.
        var gone = State.Items.Where(kv => kv.Value.State is SeenState.Done or SeenState.Skipped
            && !byKey.ContainsKey(kv.Key) && now - kv.Value.LastSeenUtc > TimeSpan.FromDays(30)).Select(kv => kv.Key).ToList();
        foreach (var key in gone) State.Items.Remove(key);
    }

    /// <summary>One watch's status: counts and the current problem (the watch-level error first,
    /// otherwise the first file problem).</summary>
    public WatchStatus ToStatus(DateTime? nextPollUtc)
    {
        // Open counts every entry that still has a stage to finish: pending, failed, or downloaded
        // but not yet done.
        var open = State.Items.Count(kv => kv.Value.State is SeenState.Pending or SeenState.Downloaded or SeenState.Failed);
        // The watch-level error comes first. Otherwise the first failed or downloaded entry with a
        // stored error is shown, in the dictionary's enumeration order.
        var problem = State.LastError ?? State.Items.Values.Where(i => i.State is SeenState.Failed or SeenState.Downloaded && i.LastError != null).Select(i => i.LastError).FirstOrDefault();
        return new WatchStatus
        {
            Id = _w.Id,
            Name = _w.Name,
            State = RunState,
            LastPollUtc = State.LastPollUtc,
            LastSuccessUtc = State.LastSuccessUtc,
            NextPollUtc = nextPollUtc,
            LastError = problem,
            DownloadedSinceStart = DownloadedSinceStart,
            Open = open,
            RecentGaps = State.Gaps.Where(g => _now() - g.ToUtc < TimeSpan.FromDays(7)).Select(g => g.Text).ToList(),
        };
    }

    /// <summary>
    /// Example: attempts 0 or 1 wait 30 s, then 1, 2, 5, 10 and 30 minutes, and attempt 7 or higher
    /// waits an hour.
    /// </summary>
    public static TimeSpan Backoff(int attempt) => attempt switch
    {
        <= 1 => TimeSpan.FromSeconds(30),
        2 => TimeSpan.FromMinutes(1),
        3 => TimeSpan.FromMinutes(2),
        4 => TimeSpan.FromMinutes(5),
        5 => TimeSpan.FromMinutes(10),
        6 => TimeSpan.FromMinutes(30),
        _ => TimeSpan.FromHours(1),
    };

    /// <summary>A sentence about the SAS token or access key when that is the likely cause of a read failure.</summary>
    public static string AccessHint(Exception ex)
    {
        var msg = ex.Message;
        // A denial is recognised either from the HTTP status on the Amazon or Azure SDK exception
        // (401 or 403) or from typical words in the message text.
        var denied = ex is Amazon.Runtime.AmazonServiceException { StatusCode: System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden }
            || ex is Azure.RequestFailedException { Status: (int)System.Net.HttpStatusCode.Unauthorized or (int)System.Net.HttpStatusCode.Forbidden }
            || msg.Contains("Unauthorized", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("Access Denied", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("403")
            || msg.Contains("AuthenticationFailed", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("Forbidden", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("InvalidAccessKeyId", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("SignatureDoesNotMatch", StringComparison.OrdinalIgnoreCase);
        // Returns an empty string when nothing points to an access problem, so callers can always
        // append the result.
        if (!denied) return "";
        return " Check that the SAS token or access key is correct, not expired, and may list and read this container or bucket (and write or delete if the watch moves or deletes files).";
    }

    /// <summary>One short line, first line only, with signatures and secrets taken out.</summary>
    public static string Describe(Exception ex)
    {
        // Only the first line of the message is kept, so multi-line server responses do not flood
        // logs and alerts.
        var line = ex.Message.Split('\n')[0].Trim();
        // Each match keeps its name and '=' and masks the value. Example: "sig=abc&x=1" becomes
        // "sig=***&x=1".
        line = Secretish.Replace(line, m => m.Value[..(m.Value.IndexOf('=') + 1)] + "***");
        // Example: a 400-character line is cut to 300 characters followed by "...".
        return line.Length > 300 ? line[..300] + "..." : line;
    }

    /// <summary>
    /// Matches the name case-insensitively, and the value runs up to an '&amp;', whitespace or a
    /// quote. The one-second timeout bounds the time spent on long messages.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Secretish = new(
        @"(sig|token|key|secret|password|pwd)=[^&\s""']+",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant,
        TimeSpan.FromSeconds(1));

    /// <summary>
    /// The process output goes on its own line only when there is output.
    /// </summary>
    private static string Join(string text, string output) =>
        output.Length == 0 ? text : text + Environment.NewLine + output;
}
