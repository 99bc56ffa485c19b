namespace BucketWatch.Core.OAuth;

/// <summary>Where to sign in for one storage kind, and under which registered app.</summary>
public sealed record OAuthProvider(
    string Name,
    string AuthUrl,
    string TokenUrl,
    string ClientId,
    string? ClientSecret,
    string Scope,
    IReadOnlyDictionary<string, string>? ExtraAuthParams = null,
    int[]? FixedPorts = null,
    string RedirectHost = "127.0.0.1")
{
    /// <summary>Whether this build knows an app id for it. A build without one
    /// keeps offering the account logins, with "signed out" behind them.</summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(ClientId);
}
