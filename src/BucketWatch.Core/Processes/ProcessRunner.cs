/*
 * Runs the after-download step for a watch: either a program started directly with
 * placeholder-filled arguments, or an HTTP POST of a JSON list of the files. Both paths return a
 * ProcessResult rather than throwing for the usual failures. Both capture about 4000 characters of
 * output at most. Both stop after the watch's TimeoutSeconds, with values under 1 raised to 1.
 * Cancellation of the caller's token is passed on as an exception, while the time limit alone
 * becomes a failed result.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using BucketWatch.Core.Config;

namespace BucketWatch.Core.Processes;

/// <summary>A downloaded file handed to the program or webhook.</summary>
public sealed record ProcessFile(string Path, string Key, string Name);

/// <summary>How the step went. FireAndForget: the program was started without waiting for it.</summary>
public sealed record ProcessResult(bool Success, int? ExitCode, string Output, string? Error, bool FireAndForget);

/// <summary>What runs after a download: the watch's program or webhook, for one file or a batch.</summary>
public interface IProcessRunner
{
    Task<ProcessResult> RunAsync(WatchConfig watch, List<ProcessFile> files, string? webhookUrl, CancellationToken ct);
}

/// <summary>Starts the program with its arguments one by one (never through a shell), or POSTs the
/// files to the webhook.</summary>
public sealed class ProcessRunner : IProcessRunner
{
    private const int MaxOutput = 4000;
    private static readonly HttpClient SharedHttp = new() { Timeout = Timeout.InfiniteTimeSpan }; // the watch's own time limit applies
    private static readonly Regex Placeholder = new(@"\{(file|files|name|folder|key|watch|count)\}", RegexOptions.CultureInvariant);

    public Task<ProcessResult> RunAsync(WatchConfig watch, List<ProcessFile> files, string? webhookUrl, CancellationToken ct) =>
        watch.Process.Kind == ProcessKind.Webhook ? PostAsync(watch, files, webhookUrl, ct) : StartAsync(watch, files, ct);

    private static async Task<ProcessResult> StartAsync(WatchConfig w, List<ProcessFile> files, CancellationToken ct)
    {
        var p = w.Process;
        // Output is redirected only when the runner waits, because only then are the streams read.
        var info = new ProcessStartInfo(p.Command.Trim())
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = p.Wait,
            RedirectStandardError = p.Wait,
        };
        if (p.WorkingFolder.Trim().Length > 0) info.WorkingDirectory = p.WorkingFolder.Trim();
        foreach (var arg in Expand(w, files)) info.ArgumentList.Add(arg);

        var process = new Process { StartInfo = info };
        using (process)
        {
            var output = new StringBuilder();
            // Stdout and stderr share one builder in arrival order. Lines stop being added once it
            // holds 4000 characters, so the last line added can take it past that.
            DataReceivedEventHandler collect = (_, e) =>
            {
                lock (output)
                    if (e.Data != null && output.Length < MaxOutput) output.AppendLine(e.Data);
            };
            process.OutputDataReceived += collect;
            process.ErrorDataReceived += collect;
            try
            {
                process.Start();
            }
            catch (Win32Exception ex)
            {
                // A command that cannot be found or started is reported as a failed result, not
                // thrown.
                return new ProcessResult(false, null, "", $"'{p.Command}' could not be started: {ex.Message}", false);
            }
            // Disposing the Process object here only releases its handle; the started program
            // keeps running.
            if (!p.Wait) return new ProcessResult(true, null, "", null, FireAndForget: true);

            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // For example, a TimeoutSeconds of 0 still allows 1 second.
            limit.CancelAfter(TimeSpan.FromSeconds(Math.Max(1, p.TimeoutSeconds)));
            try
            {
                await process.WaitForExitAsync(limit.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Kills the whole tree, so children started by a shell script stop too.
                try { process.Kill(entireProcessTree: true); }
                catch (InvalidOperationException) { } // it ended meanwhile
                // A stop by the caller propagates; only the runner's own limit turns into a
                // result.
                if (ct.IsCancellationRequested) throw;
                return new ProcessResult(false, null, Text(output), $"The program did not finish within {p.TimeoutSeconds} seconds and was stopped.", false);
            }
            process.WaitForExit(); // lets the last output lines arrive
            var code = process.ExitCode;
            return new ProcessResult(code == 0, code, Text(output), code == 0 ? null : $"The program ended with exit code {code}.", false);
        }
    }

    /// <summary>The arguments with the placeholders filled in (per batch, {file} and the like name the
    /// first file). An argument that is just {files} becomes one argument per file.</summary>
    private static IEnumerable<string> Expand(WatchConfig w, List<ProcessFile> files)
    {
        // The list must hold at least one file; a call with none fails when the first argument is
        // requested.
        var first = files[0];
        foreach (var arg in w.Process.Arguments)
        {
            // A bare {files} gives each path its own argument, so paths with spaces stay whole;
            // inside a longer argument, {files} is joined with spaces instead.
            if (arg.Trim() == "{files}")
            {
                foreach (var f in files) yield return f.Path;
                continue;
            }
            // Only the seven listed names are replaced, so other braces stay literal, and {count}
            // falls to the last arm. With file a.csv of watch pf, "{name} of {watch}" becomes
            // "a.csv of pf".
            yield return Placeholder.Replace(arg, m => m.Groups[1].Value switch
            {
                "file" => first.Path,
                "files" => string.Join(" ", files.Select(f => f.Path)),
                "name" => first.Name,
                "folder" => Path.GetDirectoryName(first.Path) ?? "",
                "key" => first.Key,
                "watch" => w.Name,
                _ => files.Count.ToString(CultureInfo.InvariantCulture),
            });
        }
    }

    private async Task<ProcessResult> PostAsync(WatchConfig w, List<ProcessFile> files, string? url, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(url))
            return new ProcessResult(false, null, "", "No webhook URL is saved for this watch. Edit the watch and enter it, or use 'bucketwatch-svc secret set-webhook'.", false);
        // The JSON body carries the watch name and Id, the file count, and the name, key and path
        // of each file, for example "count":1 for a single download.
        var body = JsonSerializer.Serialize(new
        {
            watch = w.Name,
            watchId = w.Id,
            count = files.Count,
            files = files.Select(f => new { name = f.Name, key = f.Key, path = f.Path }),
        });
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(TimeSpan.FromSeconds(Math.Max(1, w.Process.TimeoutSeconds)));
        try
        {
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var resp = await SharedHttp.PostAsync(url.Trim(), content, limit.Token).ConfigureAwait(false);
            // PostAsync has already buffered the reply, so reading it needs no token.
            var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            // Replies longer than 4000 characters are cut and not trimmed; shorter ones are
            // trimmed.
            text = text.Length > MaxOutput ? text[..MaxOutput] : text.Trim();
            var code = (int)resp.StatusCode;
            return new ProcessResult(resp.IsSuccessStatusCode, code, text,
                resp.IsSuccessStatusCode ? null : $"The webhook answered {code} {resp.ReasonPhrase}.", false);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new ProcessResult(false, null, "", $"The webhook did not answer within {w.Process.TimeoutSeconds} seconds.", false);
        }
    }

    private static string Text(StringBuilder output)
    {
        lock (output) return output.ToString().Trim();
    }
}
