/*
 * Stores each sign-in grant as JSON text through CredentialStore, pointed at the tokens file, so
 * grants share the secrets' machine key and sealing.
 */
using System.Text.Json;
using BucketWatch.Core.OAuth;

namespace BucketWatch.Core.Config;

/// <summary>The sign-in grants of the cloud drives, encrypted like the secrets, in a file of their own.</summary>
public static class TokenStore
{
    public static OAuthGrant? TryLoad(string key, out string? problem, string? path = null)
    {
        var json = CredentialStore.TryGet(key, out problem, path ?? Paths.TokensFile);
        if (json == null)
        {
            // Only the missing-entry case is reworded; unreadable or damaged entries keep
            // CredentialStore's text.
            if (problem != null && problem.StartsWith("No secret", StringComparison.Ordinal))
                problem = "Not connected yet: no sign-in is saved for this watch. Open BucketWatch as administrator, edit the watch and press Connect.";
            return null;
        }
        // A stored JSON null yields a null grant with no problem set.
        return JsonSerializer.Deserialize<OAuthGrant>(json);
    }

    public static void Save(string key, OAuthGrant grant, string? path = null) =>
        CredentialStore.Set(key, JsonSerializer.Serialize(grant), path ?? Paths.TokensFile);
}
