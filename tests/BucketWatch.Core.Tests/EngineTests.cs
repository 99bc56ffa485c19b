/*
 * Drives the watch engine end to end against an S3 endpoint, a WebDAV server and local scripts,
 * then checks files, activity lines, status and alerts. Each test gets its own instance, and so a
 * new temp folder and bucket name. Pointing BUCKETWATCH_DATA there makes every store and log built
 * on Paths write into that folder. The Watch helper saves a watch's credentials and adds it to the
 * shared Settings, which EngineRun then runs until a condition or status check holds.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using BucketWatch.Core.Alerts;
using BucketWatch.Core.Config;
using BucketWatch.Core.Engine;
using BucketWatch.Core.Processes;
using BucketWatch.Core.Sources;
using Xunit;

namespace BucketWatch.Core.Tests;

/// <summary>E2, E8-E11 and the status: the engine run as the service runs it, behind a license gate the
/// test hands in, against moto (BW_S3).</summary>
public sealed class EngineTests : IDisposable
{
    /// <summary>
    /// Falls back to a local endpoint when BW_S3 is not set.
    /// </summary>
    private static readonly string S3Url = Environment.GetEnvironmentVariable("BW_S3") ?? "http://127.0.0.1:5055";
    private readonly string _dir = Directory.CreateTempSubdirectory("bw-engine-").FullName;
    /// <summary>
    /// 'bw' plus 12 lowercase hex characters gives a valid, unique S3 bucket name per test.
    /// </summary>
    private readonly string _bucket = "bw" + Guid.NewGuid().ToString("N")[..12];
    private readonly Settings _settings = new();
    private readonly AmazonS3Client _s3 = new(new BasicAWSCredentials("AKIDTEST", "secret"),
        new AmazonS3Config { ServiceURL = S3Url, ForcePathStyle = true, AuthenticationRegion = "us-east-1" });

    /// <summary>
    /// Paths reads this variable on every access, so credentials, activity lines and state written
    /// from here on land under the temp folder.
    /// </summary>
    public EngineTests() => Environment.SetEnvironmentVariable("BUCKETWATCH_DATA", Path.Combine(_dir, "data"));

    public void Dispose()
    {
        _s3.Dispose();
        // Removes the data folder with its keys and logs; the bucket is left on the server.
        Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task Downloads_new_files_and_again_when_changed()
    {
        await _s3.PutBucketAsync(_bucket);
        await Put("a.csv", "one");
        // The file is expected in the watch's target folder under its key.
        var a = Path.Combine(Watch("plain").TargetFolder, "a.csv");
        await using var engine = new EngineRun(_settings);
        await engine.Until(() => File.Exists(a));
        Assert.Equal("one", File.ReadAllText(a));

        var seen = DateTime.UtcNow;
        await engine.Status(s => s.Watches[0].LastPollUtc > seen); // a further check: unchanged, not taken again
        // New, longer content changes the object, and the engine is expected to download it again.
        await Put("a.csv", "two, longer");
        await engine.Status(s => s.Watches[0].DownloadedSinceStart == 2);
        Assert.Equal("two, longer", File.ReadAllText(a));
        // Exactly two Downloaded lines, so the unchanged check in between logged no download.
        Assert.Equal(2, SourceKit.Activity().Count(l => l.Contains("\"Kind\":\"Downloaded\"")));
        // Only a.csv remains, so the second download replaced the file and left no temporary file
        // behind.
        Assert.Equal(["a.csv"], SourceKit.Files(Path.GetDirectoryName(a)));
    }

    [Fact]
    public async Task Takes_prefix_pattern_subfolders_and_starts_from_now()
    {
        await _s3.PutBucketAsync(_bucket);
        await Put("in/old.csv", "old");
        // The leading slash in "/in" is expected to be ignored, the pattern to be case-insensitive
        // with ';' separating two patterns, and StartFrom.Now to skip the object already there.
        var keep = Watch("keep", w => { w.Prefix = "/in"; w.Pattern = "*.CSV; ?.hl7"; w.StartFrom = StartFrom.Now; });
        // Starting from everything, this watch also takes old.csv, and without subfolders it
        // flattens the keys.
        var flat = Watch("flat", w => { w.Prefix = "in/"; w.KeepSubfolders = false; });
        await using var engine = new EngineRun(_settings);
        // Waiting for one finished check per watch shows that keep skipped old.csv, rather than
        // not having looked yet.
        await engine.Status(s => s.Watches.All(x => x.LastPollUtc != null));
        Assert.Empty(SourceKit.Files(keep.TargetFolder));
        Assert.Equal(["old.csv"], SourceKit.Files(flat.TargetFolder));

        // Traced: keep takes sub/x.csv (*.CSV) and a.hl7 (? is one character), but not y.txt,
        // ab.hl7 or out/z.csv, which lies outside the prefix. flat takes all four keys under in/
        // plus old.csv.
        foreach (var k in new[] { "in/sub/x.csv", "in/y.txt", "in/a.hl7", "in/ab.hl7", "out/z.csv" })
            await Put(k, k);
        await engine.Until(() => SourceKit.Files(keep.TargetFolder).Count == 2 && SourceKit.Files(flat.TargetFolder).Count == 5);
        Assert.Equal(["a.hl7", "sub/x.csv"], SourceKit.Files(keep.TargetFolder));
        Assert.Equal(["a.hl7", "ab.hl7", "old.csv", "x.csv", "y.txt"], SourceKit.Files(flat.TargetFolder));
        Assert.Equal("in/sub/x.csv", File.ReadAllText(Path.Combine(keep.TargetFolder, "sub", "x.csv")));
        // The start-from-now notice counts the one object that existed at start.
        Assert.Contains(SourceKit.Activity(), l => l.Contains("Watch started from now: 1 files"));
    }

    [Fact]
    public async Task Deletes_or_moves_the_file_at_the_source_after_the_download()
    {
        await _s3.PutBucketAsync(_bucket);
        await Put("d/1.csv", "1");
        await Put("m/sub/2.csv", "2");
        // del removes the object at the source once it is downloaded; mv moves it under "done",
        // keeping the part of the key after the prefix.
        var del = Watch("del", w => { w.Prefix = "d/"; w.AfterDownload = SourceAction.Delete; });
        var mv = Watch("mv", w => { w.Prefix = "m/"; w.AfterDownload = SourceAction.MoveToPrefix; w.MoveToPrefix = "done"; });
        // The engine is stopped as soon as both source changes are logged, before the bucket is
        // listed.
        await using (var engine = new EngineRun(_settings))
            await engine.Until(() => SourceKit.Activity().Count(l => l.Contains("\"Kind\":\"SourceChanged\"")) == 2);

        // m/sub/2.csv became done/sub/2.csv, and d/1.csv is gone.
        Assert.Equal(["done/sub/2.csv"], (await _s3.ListObjectsV2Async(new() { BucketName = _bucket })).S3Objects.Select(o => o.Key));
        Assert.Equal(["1.csv"], SourceKit.Files(del.TargetFolder));
        Assert.Equal(["sub/2.csv"], SourceKit.Files(mv.TargetFolder));

        // WebDAV takes a file once its listing holds still: one replaced while the program is retried
        // for its old copy stays at the source until the new version is downloaded.
        var run = await SourceKit.DavFolder("a.txt");
        var ok = Path.Combine(_dir, "ok");
        // The program is the test utility with -f: it exits 0 only once the ok file exists, so it
        // fails until then.
        var dav = new WatchConfig { Name = "dav", Source = SourceKind.WebDav, Prefix = run, TargetFolder = Path.Combine(_dir, "dav"), StartFrom = StartFrom.EverythingAlready,
            AfterDownload = SourceAction.Delete, Process = { Enabled = true, Command = "test", Arguments = ["-f", ok] } };
        using var source = new WebDavSource(SourceKit.Env("BW_DAV"), SourceKit.Env("BW_DAV_USER"), SourceKit.Env("BW_DAV_PASSWORD"));
        var now = DateTime.UtcNow;
        // The clock is a closure over the local now, so assigning now later moves the runner's
        // time.
        var runner = new WatchRunner(dav, source, new StateStore(dav.Id), new ActivityLog(), new Sink([]), new ProcessRunner(),
            () => null, () => new AlertSettings(), () => true, () => now);
        await runner.RunCycleAsync(default);
        await runner.RunCycleAsync(default); // downloaded; the program fails
        using (var http = SourceKit.Dav())
            (await http.PutAsync(run + "/a.txt", new StringContent("new version"))).EnsureSuccessStatusCode();
        File.WriteAllText(ok, "");
        // A minute on, with ok in place, the old copy's program is expected to succeed, but the
        // changed file must not be deleted yet.
        now = now.AddMinutes(1);
        await runner.RunCycleAsync(default);
        Assert.Single(await SourceKit.List(source, run));
        // The next cycle takes the new version and only then deletes it at the source.
        await runner.RunCycleAsync(default);
        Assert.Equal("new version", File.ReadAllText(Path.Combine(dav.TargetFolder, "a.txt")));
        Assert.Empty(await SourceKit.List(source, run));
    }

    [Fact]
    public async Task Runs_a_program_per_file_and_per_batch_with_its_placeholders()
    {
        await _s3.PutBucketAsync(_bucket);
        var script = Path.Combine(_dir, "run.sh");
        // The script appends its working folder and remaining arguments, each followed by '|', to
        // the file named by its first argument, then ends the line.
        File.WriteAllText(script, "#!/bin/sh\nout=$1; shift\nprintf '%s|' \"$(pwd)\" \"$@\" >> \"$out\"\necho >> \"$out\"\n");
        // Sets the execute bit so the script can be started directly as the command.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        string perFile = Path.Combine(_dir, "per-file.txt"), perBatch = Path.Combine(_dir, "per-batch.txt");
        var pf = Watch("pf", w =>
        {
            w.Prefix = "pf/";
            w.Process.Enabled = true;
            w.Process.Command = script;
            w.Process.WorkingFolder = _dir;
            // Traced for a.csv: the line holds the working folder, then a.csv, pf/a.csv, pf, the
            // full file path, its folder and "a.csv of pf", which stays one argument.
            w.Process.Arguments = [perFile, "{name}", "{key}", "{watch}", "{file}", "{folder}", "{name} of {watch}"];
        });
        var pb = Watch("pb", w =>
        {
            w.Prefix = "pb/";
            w.Process.Enabled = true;
            w.Process.Mode = ProcessMode.PerBatch;
            w.Process.Command = script;
            // Per batch, {count} gives 2 and a bare {files} gives one argument per downloaded
            // path.
            w.Process.Arguments = [perBatch, "{count}", "{files}"];
        });
        foreach (var k in new[] { "pf/a.csv", "pf/b.csv", "pb/x.csv", "pb/y.csv" })
            await Put(k, k);
        await using (var engine = new EngineRun(_settings))
            await engine.Until(() => SourceKit.Activity().Count(l => l.Contains("\"Kind\":\"ProcessOk\"")) == 3);

        string a = Path.Combine(pf.TargetFolder, "a.csv"), b = Path.Combine(pf.TargetFolder, "b.csv");
        Assert.Equal([
            $"{_dir}|a.csv|pf/a.csv|pf|{a}|{pf.TargetFolder}|a.csv of pf|",
            $"{_dir}|b.csv|pf/b.csv|pf|{b}|{pf.TargetFolder}|b.csv of pf|"], File.ReadAllLines(perFile));
        var batch = Assert.Single(File.ReadAllLines(perBatch));
        // Only the end is checked, since pb sets no working folder.
        Assert.EndsWith($"|2|{Path.Combine(pb.TargetFolder, "x.csv")}|{Path.Combine(pb.TargetFolder, "y.csv")}|", batch);
    }

    [Fact]
    public async Task A_program_that_finished_is_not_run_again_after_a_restart()
    {
        await _s3.PutBucketAsync(_bucket);
        string script = Path.Combine(_dir, "slow.sh"), runs = Path.Combine(_dir, "runs.txt");
        // Logs its first argument to the file named in the second and, for b.csv, sleeps 60
        // seconds unless a .go file sits beside the log.
        File.WriteAllText(script, "#!/bin/sh\necho \"$1\" >> \"$2\"\n[ \"$1\" = b.csv ] && [ ! -f \"$2.go\" ] && sleep 60\nexit 0\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Watch("p", w => { w.Process.Enabled = true; w.Process.Command = script; w.Process.Arguments = ["{name}", runs]; });
        await Put("a.csv", "a");
        await Put("b.csv", "b");
        await using (var engine = new EngineRun(_settings)) // stopped while the program runs for b.csv
            await engine.Until(() => File.Exists(runs) && File.ReadAllLines(runs).Length == 2);
        // Lets the rerun for b.csv finish at once.
        File.WriteAllText(runs + ".go", "");
        await using (var engine = new EngineRun(_settings))
            await engine.Until(() => SourceKit.Activity().Count(l => l.Contains("\"Kind\":\"ProcessOk\"")) > 1);
        // a.csv ran once in all and b.csv twice, because its first run was cut off by the stop.
        Assert.Equal(["a.csv", "b.csv", "b.csv"], File.ReadAllLines(runs));
    }

    [Fact]
    public async Task Without_the_Pro_plan_a_notice_is_logged_instead_of_running_the_program()
    {
        await _s3.PutBucketAsync(_bucket);
        await Put("n.csv", "n");
        var ran = Path.Combine(_dir, "ran");
        var w = Watch("free", w => { w.Process.Enabled = true; w.Process.Command = "/usr/bin/touch"; w.Process.Arguments = [ran]; });
        // The gate denies the program step, so the file must still be downloaded while the touch
        // command never runs.
        await using (var engine = new EngineRun(_settings, new TestGate { Process = false }))
            await engine.Until(() => SourceKit.Activity().Any(l => l.Contains("part of the Pro plan")));
        Assert.Equal(["n.csv"], SourceKit.Files(w.TargetFolder));
        Assert.False(File.Exists(ran));
    }

    [Fact]
    public async Task Posts_the_files_to_the_webhook()
    {
        await _s3.PutBucketAsync(_bucket);
        // Binding port 0 lets the system pick a free port, which the listener takes once the probe
        // is stopped.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/hook/");
        listener.Start();
        // Serves exactly one request, answers 200 with the body "thanks" and returns what it
        // received.
        var received = Task.Run(async () =>
        {
            var ctx = await listener.GetContextAsync();
            var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            ctx.Response.StatusCode = 200;
            ctx.Response.Close(Encoding.UTF8.GetBytes("thanks"), false);
            return (ctx.Request.HttpMethod, ctx.Request.ContentType, body);
        });
        var w = Watch("hook", w => { w.Process.Enabled = true; w.Process.Kind = ProcessKind.Webhook; w.Process.Mode = ProcessMode.PerBatch; });
        // The webhook URL is saved as a secret under the watch's WebhookKey, not in its settings.
        CredentialStore.Set(w.WebhookKey, $"http://127.0.0.1:{port}/hook/in");
        await Put("r.csv", "r");
        await using var engine = new EngineRun(_settings);
        // The ProcessOk line is expected to carry the webhook's reply text, so "thanks" shows the
        // response was read.
        await engine.Until(() => SourceKit.Activity().Any(l => l.Contains("\"Kind\":\"ProcessOk\"") && l.Contains("thanks")));

        var (method, type, json) = await received;
        Assert.Equal("POST", method);
        Assert.StartsWith("application/json", type);
        Assert.Contains("\"watch\":\"hook\"", json);
        Assert.Contains("\"count\":1", json);
        Assert.Contains("\"key\":\"r.csv\"", json);
    }

    [Fact]
    public async Task Program_time_limit_exit_code_and_not_waiting()
    {
        var runner = new ProcessRunner();
        var files = new List<ProcessFile> { new("/tmp/f.csv", "f.csv", "f.csv") };
        // sh -c runs the script with "sh" as $0 and the expanded {file} as $1; each call sets a
        // 1-second limit and may turn waiting off.
        WatchConfig Shell(string script, bool wait = true) => new()
        {
            Name = "p",
            Process = { Enabled = true, Command = "/bin/sh", Arguments = ["-c", script, "sh", "{file}"], Wait = wait, TimeoutSeconds = 1 },
        };
        var started = DateTime.UtcNow;
        // sleep 20 must be stopped by the limit long before it ends.
        var slow = await runner.RunAsync(Shell("sleep 20"), files, null, default);
        Assert.False(slow.Success);
        Assert.Contains("did not finish within 1 seconds", slow.Error);
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(10));

        var failed = await runner.RunAsync(Shell("echo got $1; exit 3"), files, null, default);
        // Exit code 3 makes the run fail, and the trimmed output holds the echoed argument.
        Assert.Equal((false, 3, "got /tmp/f.csv"), (failed.Success, failed.ExitCode, failed.Output));

        started = DateTime.UtcNow;
        // Not waiting returns well before sleep 3 ends, and the result is marked fire and forget.
        var loose = await runner.RunAsync(Shell("sleep 3", wait: false), files, null, default);
        Assert.True(loose.Success && loose.FireAndForget);
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(2));

        // A webhook watch with a null URL fails without sending any request.
        var noHook = await runner.RunAsync(new WatchConfig { Process = { Kind = ProcessKind.Webhook } }, files, null, default);
        Assert.Contains("No webhook URL", noHook.Error);
    }

    [Fact]
    public async Task Unreadable_bucket_is_retried_alerted_once_resolved_and_recorded_as_a_gap()
    {
        var now = DateTime.UtcNow;
        var alerts = new List<AlertMessage>();
        var w = Watch("retry");
        Directory.CreateDirectory(Paths.DataDir);
        var runner = new WatchRunner(w, new S3Source(_bucket, "us-east-1", "AKIDTEST", "secret", S3Url), new StateStore(w.Id),
            new ActivityLog(), new Sink(alerts), new ProcessRunner(), () => null,
            () => new AlertSettings { AlertAfterFailures = 2 }, () => true, () => now);
        // The bucket does not exist yet, so all four checks fail, each a minute after the last.
        for (var i = 0; i < 4; i++, now = now.AddMinutes(1))
            Assert.True((await runner.RunCycleAsync(default)).Error);
        // With AlertAfterFailures at 2, four failures raise one alert, not one per failure.
        var raised = Assert.Single(alerts);
        Assert.False(raised.Resolved);
        // The failure count is persisted in the watch's state and read back through a fresh
        // StateStore.
        Assert.Equal(4, new StateStore(w.Id).Load().PollFailures);
        Assert.Contains("bucket does not exist", runner.ToStatus(null).LastError);

        await _s3.PutBucketAsync(_bucket);
        await Put("late.csv", "late");
        // Ten minutes on, the bucket is readable and late.csv waits in it.
        now = now.AddMinutes(10);
        Assert.Equal(new CycleResult(1, 0, false), await runner.RunCycleAsync(default));
        var gap = Assert.Single(new StateStore(w.Id).Load().Gaps);
        // Alerts in order: the outage, the gap notice whose body is the gap text, then the
        // resolution under the first alert's key.
        Assert.Equal(3, alerts.Count);
        Assert.Equal(gap.Text, alerts[1].Body);
        Assert.True(alerts[2].Resolved);
        Assert.Equal(raised.Key, alerts[2].Key);
        Assert.Contains("could not read the bucket", gap.Text);
        Assert.Equal([gap.Text], runner.ToStatus(null).RecentGaps);
        Assert.Contains(SourceKit.Activity(), l => l.Contains("\"Kind\":\"Gap\""));
    }

    [Fact]
    public async Task Status_file_shows_the_license_pause_and_build_problems()
    {
        await _s3.PutBucketAsync(_bucket);
        await Put("s.csv", "s");
        var good = Watch("good", w => w.PollSeconds = 60);
        var gate = new TestGate { Run = false };
        await using var engine = new EngineRun(_settings, gate);

        // With Run false, the status lists the watch as paused, and the watch never creates its
        // target folder.
        var paused = await engine.Status(s => s.Watches.Count == 1);
        Assert.False(paused.LicenseOk);
        Assert.Equal("No license (test)", paused.LicenseText);
        Assert.Contains("paused", paused.Notice);
        Assert.Equal("paused: no valid license", paused.Watches[0].StateText);
        Assert.False(Directory.Exists(good.TargetFolder));

        // Licensed again, and a watch without its secrets added to the settings file.
        _settings.Watches.Add(new WatchConfig { Name = "broken", Source = SourceKind.AmazonS3, S3Bucket = _bucket, TargetFolder = _dir });
        // Written to the settings file, which the running engine is expected to read again.
        _settings.Save();
        gate.Run = true;
        // Waits until each watch has either completed a check or recorded an error.
        var ok = await engine.Status(s => s.LicenseOk && s.Watches.Count == 2 && s.Watches.All(x => x.LastPollUtc != null || x.LastError != null));
        Assert.Null(ok.Notice);
        var (g, b) = (ok.Watches.Single(x => x.Name == "good"), ok.Watches.Single(x => x.Name == "broken"));
        Assert.Equal((WatchRunState.Watching, "", null), (g.State, g.StateText, g.LastError));
        Assert.Equal((WatchRunState.Error, "not started; tried again at the next check"), (b.State, b.StateText));
        // The text is CredentialStore.TryGet's missing-entry problem, passed through to the
        // status.
        Assert.Contains("No secret is saved", b.LastError);
        Assert.True(File.Exists(Path.Combine(good.TargetFolder, "s.csv")));
    }

    [Fact]
    public async Task A_secret_saved_while_the_engine_runs_is_used_from_the_next_check()
    {
        var run = await SourceKit.DavFolder("a.txt");
        var w = new WatchConfig { Name = "dav", Source = SourceKind.WebDav, WebDavUrl = SourceKit.Env("BW_DAV"), WebDavUser = SourceKit.Env("BW_DAV_USER"),
            Prefix = run, PollSeconds = 1, TargetFolder = Path.Combine(_dir, "dav"), StartFrom = StartFrom.EverythingAlready };
        _settings.Watches.Add(w);
        // A wrong password is stored first, so the first checks fail with a 401 from the server.
        CredentialStore.Set(w.SecretKey, "wrong");
        await using var engine = new EngineRun(_settings);
        Assert.Contains("401", (await engine.Status(s => s.Watches[0].LastError != null)).Watches[0].LastError);

        // Replacing the secret in the store, without restarting the engine, is expected to take
        // effect at a later check.
        CredentialStore.Set(w.SecretKey, SourceKit.Env("BW_DAV_PASSWORD"));
        await engine.Until(() => File.Exists(Path.Combine(w.TargetFolder, "a.txt")));
    }

    [Fact]
    public async Task Unsafe_keys_and_damaged_downloads_are_refused()
    {
        var w = new WatchConfig { TargetFolder = _dir, Prefix = "in/" };
        string? Target(string key, out string? problem) => TargetPath.Resolve(w, new RemoteObject(key, 1, "e", DateTime.UtcNow), out problem);
        // A key that climbs out of the prefix and the target folder is refused with a problem
        // text.
        Assert.Null(Target("in/../../evil.csv", out var problem));
        Assert.Contains("outside the target folder", problem);
        Assert.Null(Target("in/a\0b.csv", out problem));
        Assert.Contains("not a file name", problem);
        // The prefix in/ is removed and the rest kept as subfolders; without subfolders only the
        // last name remains.
        Assert.Equal(Path.Combine(_dir, "sub", "x.csv"), Target("in/sub/x.csv", out _));
        w.KeepSubfolders = false;
        Assert.Equal(Path.Combine(_dir, "x.csv"), Target("in/sub/x.csv", out _));

        var orphan = Path.Combine(_dir, ".bucketwatch-old.part");
        File.WriteAllText(orphan, "cut off");
        // Given a time two hours ahead, the leftover .part file counts as old and is removed.
        Downloader.CleanOrphans(_dir, DateTime.UtcNow.AddHours(2));
        Assert.False(File.Exists(orphan));
        var obj = new RemoteObject("x.csv", 4, "e", DateTime.UtcNow);
        var path = Path.Combine(_dir, "x.csv");
        // An MD5 that does not match the content must throw.
        await Assert.ThrowsAsync<IOException>(() => Downloader.DownloadAsync(new OneFile("data", new byte[16], null), obj, path, _dir, default));
        // Three bytes where a length of 4 is declared must throw too.
        await Assert.ThrowsAsync<IOException>(() => Downloader.DownloadAsync(new OneFile("dat", null, 4), obj, path, _dir, default));
        // Neither failed download leaves a file or a partial file in the folder.
        Assert.Empty(Directory.EnumerateFileSystemEntries(_dir));
        // With the right MD5 and length, the call returns the 4 bytes written and the file holds
        // them.
        Assert.Equal(4, await Downloader.DownloadAsync(new OneFile("data", System.Security.Cryptography.MD5.HashData("data"u8), 4), obj, path, _dir, default));
        Assert.Equal("data", File.ReadAllText(path));
    }

    private WatchConfig Watch(string name, Action<WatchConfig>? set = null)
    {
        var w = new WatchConfig
        {
            Name = name, Source = SourceKind.AmazonS3, S3Bucket = _bucket, S3ServiceUrl = S3Url, PollSeconds = 1,
            TargetFolder = Path.Combine(_dir, name), StartFrom = StartFrom.EverythingAlready,
        };
        // The caller's changes are applied before the credentials are saved under the watch's
        // keys.
        set?.Invoke(w);
        CredentialStore.Set(w.SecretKey, "secret");
        CredentialStore.Set(w.KeyIdKey, "AKIDTEST");
        // The watch is only added in memory; Settings.Save is not called here.
        _settings.Watches.Add(w);
        return w;
    }

    private Task Put(string key, string body) => _s3.PutObjectAsync(new PutObjectRequest { BucketName = _bucket, Key = key, ContentBody = body });

    /// <summary>
    /// Collects raised alerts in a list for assertions instead of sending them.
    /// </summary>
    private sealed class Sink(List<AlertMessage> alerts) : IAlertSink
    {
        public Task RaiseAsync(AlertMessage alert, CancellationToken ct)
        {
            alerts.Add(alert);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Serves one fixed text with the given MD5 and length; the other members throw, since only
    /// OpenReadAsync is used.
    /// </summary>
    private sealed class OneFile(string text, byte[]? md5, long? length) : IObjectSource
    {
        public Task<RemoteDownload> OpenReadAsync(RemoteObject obj, CancellationToken ct) =>
            Task.FromResult(new RemoteDownload { Content = new MemoryStream(Encoding.UTF8.GetBytes(text)), ExpectedMd5 = md5, Length = length });
        public IAsyncEnumerable<RemoteObject> ListAsync(string prefix, CancellationToken ct) => throw new NotSupportedException();
        public Task DeleteAsync(RemoteObject obj, CancellationToken ct) => throw new NotSupportedException();
        public Task MoveAsync(RemoteObject obj, string newKey, CancellationToken ct) => throw new NotSupportedException();
    }
}
