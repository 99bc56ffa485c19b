using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BucketWatch.Core.Config;

namespace BucketWatch.Core.Licensing;

/// <summary>What a license grants: the signed part of a license.</summary>
internal sealed class LicensePayload
{
    /// <summary>"Pro" or "Basic".</summary>
    public string Plan { get; set; } = "";
    /// <summary>Add-ons, e.g. "CloudDrives".</summary>
    public List<string> AddOns { get; set; } = [];
    public DateTime ExpiresUtc { get; set; }
    public string Email { get; set; } = "";
    public bool Trial { get; set; }
}

/// <summary>A license as the server answers it and as the file holds it: the payload's bytes and the
/// vendor's signature over them (RSA, PKCS#1 v1.5, SHA-256), both base64.</summary>
internal sealed class SignedLicense
{
    public string Payload { get; set; } = "";
    public string Signature { get; set; } = "";
}

/// <summary>The license: trial and activation ask the license server (the settings' LicenseServer),
/// import reads a license file. A license is taken only with a valid signature by the vendor's key,
/// whose public half the build folds in as assembly metadata "LicensePublicKey" (RSA key XML).</summary>
public static class AppLicense
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static LicensePayload? _license;
    private static string _problem = "";
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>A valid license or trial that has not expired.</summary>
    public static bool IsAllowedToRun => Valid is not null;

    /// <summary>Running with the Pro plan.</summary>
    internal static bool HasPro => string.Equals(Valid?.Plan, "Pro", StringComparison.OrdinalIgnoreCase);

    internal static bool HasAddOn(string addOn) => Valid?.AddOns.Contains(addOn, StringComparer.OrdinalIgnoreCase) == true;

    private static LicensePayload? Valid => _license is { } l && l.ExpiresUtc > DateTime.UtcNow ? l : null;

    /// <summary>Reads the saved license, checking its signature again.</summary>
    public static void Initialize()
    {
        LicensePayload? license = null;
        string? problem = null;
        try
        {
            if (File.Exists(Paths.LicenseFile)) license = Verify(File.ReadAllText(Paths.LicenseFile), out problem);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            problem = ex.Message;
        }
        (_license, _problem) = (license, problem ?? "");
    }

    /// <summary>The license state and what to do.</summary>
    public static string StatusText()
    {
        const string todo = "Start the 7-day trial with 'bucketwatch-svc license trial EMAIL', activate a purchased key with 'bucketwatch-svc license activate KEY EMAIL' or import a license file with 'bucketwatch-svc license import FILE'.";
        if (_license is { } l)
        {
            var what = l.Trial ? $"Trial ({l.Plan})" : $"{l.Plan} license";
            var addOns = l.AddOns.Count > 0 ? " with " + string.Join(", ", l.AddOns) : "";
            return l.ExpiresUtc > DateTime.UtcNow
                ? $"{what}{addOns} for {l.Email}, valid until {l.ExpiresUtc:yyyy-MM-dd}."
                : $"{what} for {l.Email} expired on {l.ExpiresUtc:yyyy-MM-dd}. " + todo;
        }
        return _problem.Length > 0
            ? $"The saved license is not valid ({_problem}). " + todo
            : "No license. " + todo;
    }

    public static Task<(bool Ok, string Message)> StartTrialAsync(string email) =>
        AskServerAsync("trial", new Dictionary<string, string> { ["email"] = email });

    public static Task<(bool Ok, string Message)> ActivateAsync(string key, string email) =>
        AskServerAsync("activate", new Dictionary<string, string> { ["key"] = key, ["email"] = email });

    public static Task<(bool Ok, string Message)> ImportLicenseFileAsync(string path)
    {
        string text;
        try
        {
            text = File.ReadAllText(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return Task.FromResult((false, $"the license file could not be read ({ex.Message})"));
        }
        return Task.FromResult(Take(text));
    }

    /// <summary>POSTs to {LicenseServer}/{verb}; the answer is a signed license or {"error": "..."}.</summary>
    private static async Task<(bool Ok, string Message)> AskServerAsync(string verb, Dictionary<string, string> body)
    {
        var url = Settings.Load().LicenseServer.TrimEnd('/') + "/" + verb;
        try
        {
            using var response = await Http.PostAsJsonAsync(url, body).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return (false, $"the license server answered {(int)response.StatusCode}: {ErrorOf(text)}");
            return Take(text);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException or InvalidOperationException)
        {
            return (false, $"the license server {url} could not be reached ({ex.Message})");
        }
    }

    private static string ErrorOf(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("error", out var e))
                return e.ToString();
        }
        catch (JsonException) { }
        return text;
    }

    /// <summary>Takes a license with a valid signature: saves it and reads it back.</summary>
    private static (bool Ok, string Message) Take(string text)
    {
        if (Verify(text, out var problem) is null) return (false, problem!);
        try
        {
            File.WriteAllText(Paths.LicenseFile, text);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (false, $"the license could not be saved ({ex.Message})");
        }
        Initialize();
        return IsAllowedToRun ? (true, StatusText()) : (false, StatusText());
    }

    /// <summary>The payload of a license whose signature the vendor's public key verifies, else null.</summary>
    private static LicensePayload? Verify(string text, out string? problem)
    {
        problem = null;
        SignedLicense? signed;
        byte[] payload, signature;
        try
        {
            signed = JsonSerializer.Deserialize<SignedLicense>(text, Json);
            payload = Convert.FromBase64String(signed?.Payload ?? "");
            signature = Convert.FromBase64String(signed?.Signature ?? "");
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            signed = null;
            payload = signature = [];
        }
        if (signed is null || payload.Length == 0 || signature.Length == 0)
        {
            problem = "this is not a license (no signed payload)";
            return null;
        }
        var publicKey = typeof(AppLicense).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => string.Equals(a.Key, "LicensePublicKey", StringComparison.Ordinal))?.Value ?? "";
        if (publicKey.Length == 0)
        {
            problem = "this build holds no vendor key, so no license can be checked or taken";
            return null;
        }
        try
        {
            using var rsa = RSA.Create();
            rsa.FromXmlString(publicKey);
            if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                problem = "the license's signature is not valid";
                return null;
            }
            var result = JsonSerializer.Deserialize<LicensePayload>(Encoding.UTF8.GetString(payload), Json);
            if (result is null) problem = "the license holds no payload";
            return result;
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or FormatException)
        {
            problem = $"the license could not be checked ({ex.Message})";
            return null;
        }
    }
}
