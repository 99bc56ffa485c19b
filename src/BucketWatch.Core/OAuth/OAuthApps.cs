using System.Reflection;

namespace BucketWatch.Core.OAuth;

/// <summary>Reads the registered app ids folded into the build
/// (assembly metadata, set by the installers).</summary>
public static class OAuthApps
{
    /// <summary>
    /// A missing metadata key yields "", which makes IsConfigured false instead of throwing.
    /// </summary>
    public static string ClientId(string provider)
        => Meta("OAuthClientId_" + provider);

    /// <summary>Only Google has one; the others sign in without a secret at all.</summary>
    public static string? ClientSecret(string provider)
    {
        string? v = Meta("OAuthClientSecret_" + provider);
        // An empty value counts as no secret, so client_secret is then left out of the token form.
        return string.IsNullOrEmpty(v) ? null : v;
    }

    private static string Meta(string key) =>
        typeof(OAuthApps).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => string.Equals(a.Key, key, StringComparison.Ordinal))?.Value ?? "";
}
