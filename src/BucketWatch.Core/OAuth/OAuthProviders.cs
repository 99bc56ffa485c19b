using BucketWatch.Core.Config;

namespace BucketWatch.Core.OAuth;

/// <summary>The three sign-ins BucketWatch knows, by the shape their app
/// registrations have. The concrete endpoints and scopes for one storage kind:
/// which sign-in it uses, where it points and what it asks for.</summary>
public static class OAuthProviders
{
    /// <summary>
    /// These names are also the suffixes of the build metadata keys in OAuthApps and the values
    /// stored in OAuthGrant.Provider.
    /// </summary>
    public const string Microsoft = "Microsoft";
    public const string Google    = "Google";
    public const string Dropbox   = "Dropbox";

    public static OAuthProvider For(SourceKind kind) => kind switch
    {
        // Tenant "common" takes work, school AND personal accounts.
        SourceKind.OneDrive =>
            MicrosoftProvider(),
        SourceKind.GoogleDrive =>
            GoogleProvider(),
        SourceKind.Dropbox =>
            DropboxProvider(),
        _ => throw new ArgumentException("Not an OAuth source: " + kind),
    };

    public static OAuthProvider MicrosoftProvider() => new(
        Name: Microsoft,
        AuthUrl: "https://login.microsoftonline.com/common/oauth2/v2.0/authorize",
        TokenUrl: "https://login.microsoftonline.com/common/oauth2/v2.0/token",
        ClientId: OAuthApps.ClientId(Microsoft),
        ClientSecret: null, // a public client: nothing to keep secret, nothing to leak
        // offline_access is what buys a refresh token back from Microsoft
        Scope: "offline_access Files.Read.All Sites.Read.All User.Read",
        ExtraAuthParams: new Dictionary<string, string>
        {
            ["response_mode"] = "query",
            ["prompt"] = "select_account",
        },
        RedirectHost: "localhost");

    /// <summary>
    /// The only provider with a client secret, which is sent with both the code exchange and every
    /// refresh.
    /// </summary>
    public static OAuthProvider GoogleProvider() => new(
        Name: Google,
        AuthUrl: "https://accounts.google.com/o/oauth2/v2/auth",
        TokenUrl: "https://oauth2.googleapis.com/token",
        ClientId: OAuthApps.ClientId(Google),
        ClientSecret: OAuthApps.ClientSecret(Google),
        Scope: "https://www.googleapis.com/auth/drive.readonly",
        ExtraAuthParams: new Dictionary<string, string>
        {
            ["access_type"] = "offline", // refresh token
            ["prompt"] = "consent",      // re-prompt, so a reconnect also gets one
        });

    /// <summary>
    /// If all five ports are taken, Listen throws IOException. The other providers use a port
    /// picked by the system.
    /// </summary>
    public static OAuthProvider DropboxProvider() => new(
        Name: Dropbox,
        AuthUrl: "https://www.dropbox.com/oauth2/authorize",
        TokenUrl: "https://api.dropboxapi.com/oauth2/token",
        ClientId: OAuthApps.ClientId(Dropbox),
        ClientSecret: null,
        Scope: "account_info.read files.metadata.read files.content.read",
        ExtraAuthParams: new Dictionary<string, string>
        {
            ["token_access_type"] = "offline", // refresh token
        },
        // one of the redirect URIs registered with the app, in this order
        FixedPorts: [53682, 53683, 53684, 53685, 53686]);
}
