using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using BucketWatch.Core.Config;
using BucketWatch.Core.Engine;
using BucketWatch.Core.Logging;
using Serilog;
using Xunit;

// The tests set BUCKETWATCH_DATA and Console.In for the whole process, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BucketWatch.Svc.Tests;

/// <summary>Each command of bucketwatch-svc through Cli.RunAsync, and the service's run, in a
/// temporary data folder.</summary>
public sealed class CliTests : IDisposable
{
    private readonly string _data = Directory.CreateTempSubdirectory("bw-svc-").FullName;

    public CliTests() => Environment.SetEnvironmentVariable("BUCKETWATCH_DATA", _data);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("BUCKETWATCH_DATA", null);
        Directory.Delete(_data, true);
    }

    private static async Task<(int Code, string Text)> Run(params string[] args)
    {
        var output = new StringWriter();
        var code = await Cli.RunAsync(args, output);
        return (code, output.ToString());
    }

    /// <summary>A license file as the vendor's would look: a Pro payload far in the future, a made-up signature.</summary>
    private static string Forged() =>
        $"{{\"Payload\":\"{Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"Plan\":\"Pro\",\"AddOns\":[\"CloudDrives\"],\"ExpiresUtc\":\"2099-01-01T00:00:00Z\",\"Email\":\"a@example.com\"}"))}\",\"Signature\":\"{Convert.ToBase64String(new byte[256])}\"}}";

    [Fact]
    public async Task Version_help_and_malformed_commands()
    {
        var (code, text) = await Run("--version");
        Assert.Equal(0, code);
        Assert.Matches(@"^\d+(\.\d+)+\s*$", text);
        foreach (var help in new[] { "--help", "-h" })
        {
            (code, text) = await Run(help);
            Assert.Equal(0, code);
            Assert.Contains("license activate KEY EMAIL", text);
        }
        foreach (var bad in new[] { new[] { "license" }, ["secret", "set"], ["secret", "frob", "W1"], ["license", "trial"] })
        {
            (code, text) = await Run(bad);
            Assert.Equal(1, code);
            Assert.Contains("license status", text); // the usage
        }
    }

    [Fact]
    public async Task Status_without_a_report_and_with_a_stale_heartbeat()
    {
        var (code, text) = await Run("status");
        Assert.Equal(1, code);
        Assert.Contains("has not written a status", text);

        File.WriteAllText(Paths.StatusFile, JsonSerializer.Serialize(new ServiceStatus { HeartbeatUtc = DateTime.UtcNow.AddHours(-2) }));
        (code, text) = await Run("status");
        Assert.Equal(1, code);
        Assert.Contains("Service: NOT running", text);
    }

    [Fact]
    public async Task License_status_refuses_without_a_license()
    {
        var (code, text) = await Run("license", "status");
        Assert.Equal(1, code);
        Assert.Contains("No license", text);
        Assert.Contains("license trial EMAIL", text);
    }

    [Fact]
    public async Task Trial_and_activate_are_refused_by_the_license_server_stand_in()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "BucketWatch.sln"))) root = Path.GetDirectoryName(root.TrimEnd('/', '\\'))!;
        using var server = Process.Start(new ProcessStartInfo("python3",
            $"\"{Path.Combine(root, "stubs", "LicenseServer", "license_server.py")}\" {port}") { RedirectStandardOutput = true, RedirectStandardError = true })!;
        try
        {
            Assert.Contains("stand-in", await server.StandardOutput.ReadLineAsync()); // listening
            new Settings { LicenseServer = $"http://127.0.0.1:{port}/license" }.Save();
            foreach (var args in new[] { new[] { "license", "trial", "a@example.com" }, ["license", "activate", "KEY-123", "a@example.com"] })
            {
                var (code, text) = await Run(args);
                Assert.Equal(1, code);
                Assert.StartsWith("Refused: the license server answered 403: this stand-in license server grants no licenses", text);
            }
            Assert.False(File.Exists(Paths.LicenseFile));
        }
        finally
        {
            server.Kill();
        }
    }

    [Fact]
    public async Task Import_refuses_a_missing_file_and_files_that_are_no_valid_license()
    {
        var (code, text) = await Run("license", "import", Path.Combine(_data, "missing.lic"));
        Assert.Equal(1, code);
        Assert.Contains("Refused: the license file could not be read", text);
        Assert.Contains("missing.lic", text);

        var file = Path.Combine(_data, "x.lic");
        File.WriteAllText(file, "not json");
        (code, text) = await Run("license", "import", file);
        Assert.Equal(1, code);
        Assert.Contains("not a license", text);

        File.WriteAllText(file, Forged());
        (code, text) = await Run("license", "import", file);
        Assert.Equal(1, code);
        Assert.Contains("this build holds no vendor key", text);
        Assert.False(File.Exists(Paths.LicenseFile));
    }

    [Fact]
    public async Task Secret_set_stores_each_verb_under_its_key_and_refuses_empty_input()
    {
        var stdin = Console.In;
        try
        {
            foreach (var (verb, suffix) in new[] { ("set", "secret"), ("set-keyid", "keyid"), ("set-passphrase", "passphrase"), ("set-webhook", "webhook") })
            {
                Console.SetIn(new StringReader($"value-{suffix}\n"));
                var (code, text) = await Run("secret", verb, "W1");
                Assert.Equal(0, code);
                Assert.Contains("Saved (encrypted)", text);
                Assert.Equal($"value-{suffix}", CredentialStore.TryGet($"watch:W1:{suffix}", out _));
            }
            Assert.DoesNotContain("value-secret", File.ReadAllText(Paths.SecretsFile));

            Console.SetIn(new StringReader("  \n"));
            var (empty, said) = await Run("secret", "set", "W2");
            Assert.Equal(1, empty);
            Assert.Contains("nothing was read", said);
            Assert.Null(CredentialStore.TryGet("watch:W2:secret", out _));
        }
        finally
        {
            Console.SetIn(stdin);
        }
    }

    [Fact]
    public void Errors_and_only_errors_are_filed_as_tickets()
    {
        using (var log = AutoTicketLogging.AddAutoTicket(new LoggerConfiguration(), "BucketWatch_Test", "1.2.3").CreateLogger())
        {
            log.Warning("no ticket");
            log.Error(new IOException("disk full"), "Copy of {File} failed", "a.csv");
        }
        var ticket = File.ReadAllText(Assert.Single(Directory.GetFiles(Paths.TicketDir)));
        foreach (var part in new[] { "BucketWatch_Test", "1.2.3", "TimeUtc", "a.csv", "System.IO.IOException: disk full" })
            Assert.Contains(part, ticket);
    }

    [Fact]
    public async Task Service_runs_writes_a_heartbeat_and_pauses_its_watches_without_a_license()
    {
        new Settings { Watches = { new WatchConfig { Name = "Inbox", Source = SourceKind.AzureBlob, AzureContainerUrl = "http://127.0.0.1:9/devstoreaccount1/none", TargetFolder = Path.Combine(_data, "in") } } }.Save();
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "bucketwatch-svc.dll")}\"") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["BUCKETWATCH_DATA"] = _data;
        using var service = Process.Start(start)!;
        service.OutputDataReceived += (_, _) => { };
        service.ErrorDataReceived += (_, _) => { };
        service.BeginOutputReadLine();
        service.BeginErrorReadLine();
        try
        {
            for (var i = 0; i < 240 && StatusFile.Read() is not { Watches.Count: > 0 }; i++) await Task.Delay(250);
            var (code, text) = await Run("status");
            Assert.Equal(0, code);
            Assert.Contains("Service: running", text);
            Assert.Contains("License: NOT valid, watches are paused - No license", text);
            Assert.Matches("Inbox: .*paused", text);
            Assert.NotEmpty(Directory.GetFiles(Paths.LogDir, "BucketWatch-svc-*.log"));
        }
        finally
        {
            service.Kill(true);
            await service.WaitForExitAsync();
        }
    }
}
