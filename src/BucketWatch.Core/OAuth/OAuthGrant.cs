namespace BucketWatch.Core.OAuth;

/// <summary>The stored proof of one OAuth sign-in, one per watch.</summary>
public sealed class OAuthGrant
{
    /// <summary><see cref="OAuthProviders.Microsoft"/>, <see cref="OAuthProviders.Google"/>
    /// or <see cref="OAuthProviders.Dropbox"/>.</summary>
    public string Provider { get; set; } = "";

    /// <summary>Who signed in.</summary>
    public string Account { get; set; } = "";

    /// <summary>Provider-specific string that re-issues an access token without a
    /// sign-in from us. Never written to a log.</summary>
    public string RefreshToken { get; set; } = "";
}
