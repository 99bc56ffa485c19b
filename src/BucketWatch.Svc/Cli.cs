/*
 * Handles command-line subcommands instead of starting the service. IsCommand decides from the
 * first argument. RunAsync creates the folders and initializes the license state, then routes to
 * status printing, license handling or secret storage. Each path writes its text to the given
 * writer and returns 0 on success and 1 otherwise. An unknown or incomplete subcommand falls
 * through to the usage text. Secrets come whole from standard input, not from the arguments.
 */
using BucketWatch.Core.Config;
using BucketWatch.Core.Engine;
using BucketWatch.Core.Licensing;
using BucketWatch.Core.Logging;

namespace BucketWatch.Svc;

/// <summary>
/// A few subcommands handled on the command line - checking the running service, handling the
/// license and saving the secrets of a watch.
/// </summary>
public static class Cli
{
    /// <summary>True when the first argument is one of the subcommands.</summary>
    public static bool IsCommand(string[] args)
    {
        // The match is case-insensitive, so "STATUS" counts too. An empty argument array is never
        // a command, which leaves the caller to start the service host.
        return args.Length > 0
            && (args[0].ToLowerInvariant() is "license" or "status" or "secret"
                or "--version" or "--help" or "-h");
    }

    /// <summary>Runs a subcommand and returns the program exit code.</summary>
    public static async Task<int> RunAsync(string[] args, TextWriter output)
    {
        // Both calls run before the switch, so even --version and the usage text first create the
        // folders and initialize the license state.
        Paths.EnsureAll();
        AppLicense.Initialize();
        switch (args[0].ToLowerInvariant())
        {
            case "--version":
                output.WriteLine(AutoTicketLogging.CurrentVersion());
                return 0;

            case "status":
                return PrintStatus(output);

            // The when guards make "license" with no operation match no case. It then falls out of
            // the switch to the usage text, which returns 1.
            case "license" when args.Length >= 2:
                return await LicenseAsync(args, output);

            // Only these four secret operations with a watch id get through. Anything else after
            // "secret" gets the usage text and exit code 1.
            case "secret" when args.Length >= 3 && args[1].ToLowerInvariant() is "set" or "set-webhook" or "set-keyid" or "set-passphrase":
                return SetSecret(args, output);
        }

        output.WriteLine("BucketWatch service. Commands:");
        output.WriteLine("  bucketwatch-svc.exe status                         what the running service reports");
        output.WriteLine("  bucketwatch-svc.exe license status                 the license state");
        output.WriteLine("  bucketwatch-svc.exe license trial EMAIL            start the 7-day trial (an email is required)");
        output.WriteLine("  bucketwatch-svc.exe license activate KEY EMAIL     activate a purchased key");
        output.WriteLine("  bucketwatch-svc.exe license import FILE            import a license file");
        output.WriteLine("  bucketwatch-svc.exe secret set WATCHID             save the SAS token / S3 secret key of a watch (read from standard input; administrator)");
        output.WriteLine("  bucketwatch-svc.exe secret set-keyid WATCHID       save the S3 access key id of a watch (standard input; administrator)");
        output.WriteLine("  bucketwatch-svc.exe secret set-passphrase WATCHID  save the passphrase of an SFTP private key (standard input; administrator)");
        output.WriteLine("  (for SFTP and WebDAV `secret set` stores the password, or the whole private key text; OneDrive, Google Drive and Dropbox are connected with the Connect button in the window)");
        output.WriteLine("  bucketwatch-svc.exe secret set-webhook WATCHID     save the webhook URL of a watch's program step (standard input; administrator)");
        // Exit code 0 only when help was asked for. Every other path that reaches here, for
        // example "secret delete X", returns 1.
        return args[0].ToLowerInvariant() is "--help" or "-h" ? 0 : 1;
    }

    /// <summary>Prints what the running service reports about itself.</summary>
    private static int PrintStatus(TextWriter output)
    {
        // A null status means no status has been written. This counts as a failure with exit code
        // 1.
        var status = StatusFile.Read();
        if (status is null)
        {
            output.WriteLine("The service has not written a status yet (it has never run on this computer).");
            return 1;
        }
        // Liveness is judged against the current UTC time. The exit code depends only on this, so
        // a live service with an invalid license still returns 0.
        var alive = StatusFile.IsServiceAlive(status, DateTime.UtcNow);
        output.WriteLine($"Service: {(alive ? "running" : "NOT running")} (version {status.Version}, last heartbeat {status.HeartbeatUtc:u})");
        output.WriteLine("License: " + (status.LicenseOk ? "OK" : "NOT valid, watches are paused") + " - " + status.LicenseText);
        foreach (var w in status.Watches)
        {
            // StateText and LastError are appended only when present, so a watch with neither
            // prints just its state, times and counters.
            output.WriteLine($"  {w.Name}: {w.State}{(w.StateText.Length > 0 ? " (" + w.StateText + ")" : "")}, last success {w.LastSuccessUtc:u}, downloaded {w.DownloadedSinceStart}, open {w.Open}{(w.LastError != null ? ", problem: " + w.LastError : "")}");
        }
        if (status.Notice != null)
        {
            output.WriteLine(status.Notice);
        }
        return alive ? 0 : 1;
    }

    /// <summary>Handles license status | trial EMAIL | activate KEY EMAIL | import FILE.</summary>
    private static async Task<int> LicenseAsync(string[] args, TextWriter output)
    {
        switch (args[1].ToLowerInvariant())
        {
            case "status":
                output.WriteLine(AppLicense.StatusText());
                // The exit code follows IsAllowedToRun, not the printed text.
                return AppLicense.IsAllowedToRun ? 0 : 1;

            // Each operation needs all its arguments. For example "license activate KEY" without
            // an email reaches the default case with its own shorter usage line and exit code 1.
            case "trial" when args.Length >= 3:
                return Print(output, await AppLicense.StartTrialAsync(args[2]));

            case "activate" when args.Length >= 4:
                return Print(output, await AppLicense.ActivateAsync(args[2], args[3]));

            case "import" when args.Length >= 3:
                return Print(output, await AppLicense.ImportLicenseFileAsync(args[2]));

            default:
                output.WriteLine("Usage: license status | trial EMAIL | activate KEY EMAIL | import FILE");
                return 1;
        }
    }

    /// <summary>Handles secret set|set-webhook|set-keyid|set-passphrase WATCHID - reads the secret from the standard input.</summary>
    private static int SetSecret(string[] args, TextWriter output)
    {
        // ReadToEnd waits until standard input is closed, so the secret has to be piped in or
        // ended with end of input. Surrounding whitespace and trailing newlines are removed before
        // the emptiness check.
        var secret = Console.In.ReadToEnd().Trim();
        if (secret.Length == 0)
        {
            output.WriteLine("Refused: nothing was read from standard input.");
            return 1;
        }
        // For example "secret SET-KEYID W1" gives the key "watch:W1:keyid". "set-webhook" is the
        // only remaining case, because RunAsync lets just the four operations through. The watch
        // id is used exactly as typed.
        var key = "watch:" + args[2] + ":"
            + (args[1].Equals("set", StringComparison.OrdinalIgnoreCase) ? "secret"
               : args[1].Equals("set-keyid", StringComparison.OrdinalIgnoreCase) ? "keyid"
               : args[1].Equals("set-passphrase", StringComparison.OrdinalIgnoreCase) ? "passphrase" : "webhook");
        // Only access, IO and cryptography errors are turned into a refusal. Any other exception
        // propagates to the caller.
        try
        {
            CredentialStore.Set(key, secret);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.Cryptography.CryptographicException)
        {
            output.WriteLine("Refused: the secret could not be saved (run as administrator): " + ex.Message);
            return 1;
        }
        output.WriteLine("Saved (encrypted).");
        return 0;
    }

    /// <summary>Prints the result of a license operation.</summary>
    private static int Print(TextWriter output, (bool Ok, string Message) result)
    {
        // On success a fresh StatusText is printed rather than the returned message, which is
        // shown only on refusal.
        output.WriteLine(result.Ok ? "Done. " + AppLicense.StatusText() : "Refused: " + result.Message);
        return result.Ok ? 0 : 1;
    }
}
