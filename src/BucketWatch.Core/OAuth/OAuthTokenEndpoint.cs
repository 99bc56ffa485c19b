using System.Net;
using System.Text.Json;

namespace BucketWatch.Core.OAuth;

/// <summary>The tokens a provider's <see cref="OAuthProvider.TokenUrl"/> hands back.</summary>
public sealed record TokenResponse(string AccessToken, TimeSpan ExpiresIn, string? RefreshToken);

/// <summary>RFC 6749 against a provider's <see cref="OAuthProvider.TokenUrl"/>.</summary>
public static class OAuthTokenEndpoint
{
    /// <summary>Exchanges the sign-in answer for tokens (RFC 6749 4.1.3, PKCE per 7636).</summary>
    public static Task<TokenResponse> ExchangeCodeAsync(HttpClient http, OAuthProvider p, string code,
        string redirectUri, string verifier, CancellationToken ct)
    {
        // redirect_uri and code_verifier must be the same values used when building the
        // authorization URL.
        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["redirect_uri"] = redirectUri,
            ["client_id"] = p.ClientId,
            ["code_verifier"] = verifier,
        };
        if (p.ClientSecret != null) form["client_secret"] = p.ClientSecret;
        return PostAsync(http, p, form, ct, connecting: true);
    }

    /// <summary>Turns a stored refresh token into a new access token
    /// (RFC 6749 6). May also hand back a NEW refresh token, in which
    /// case the old one stops working and the caller must re-store the grant.</summary>
    public static Task<TokenResponse> RefreshAsync(HttpClient http, OAuthProvider p,
        string refreshToken, CancellationToken ct)
    {
        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = refreshToken,
            ["client_id"] = p.ClientId,
        };
        if (p.ClientSecret != null) form["client_secret"] = p.ClientSecret; // Google only
        return PostAsync(http, p, form, ct, connecting: false);
    }

    private static async Task<TokenResponse> PostAsync(HttpClient http, OAuthProvider p,
        Dictionary<string, string> form, CancellationToken ct, bool connecting)
    {
        using HttpResponseMessage resp = await http.PostAsync(
            p.TokenUrl, new FormUrlEncodedContent(form), ct).ConfigureAwait(false);
        // The body is read whatever the status, so an error code in it can be classified below.
        string raw = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        JsonElement root = default;
        // An empty or non-JSON body leaves root Undefined. error then stays null and the call
        // falls to the failure paths.
        try { if (raw.Length > 0) root = JsonDocument.Parse(raw).RootElement; }
        catch (JsonException) { }

        // An error that is not a string is kept as its raw JSON text.
        string? error = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("error", out var e)
            ? (e.ValueKind == JsonValueKind.String ? e.GetString() : e.ToString()) : null;

        // A 2xx that carries an error, or lacks a non-empty access_token, is still a failure.
        if (resp.IsSuccessStatusCode && error == null
            && root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("access_token", out var at)
            && at.GetString() is { Length: > 0 } access)
        {
            // Without a usable integer expires_in, a one-hour lifetime is assumed.
            int secs = root.TryGetProperty("expires_in", out var ei) && ei.TryGetInt32(out var n) ? n : 3600;
            return new TokenResponse(access, TimeSpan.FromSeconds(secs),
                root.TryGetProperty("refresh_token", out var rt) ? rt.GetString() : null);
        }

        // The user may have taken the access away (pulled the app's permission on
        // their account, or it was swept up with a stale account).
        string revoked = "The " + p.Name + " connection was revoked or expired. Open BucketWatch as administrator, edit the watch and press Connect again.";
        // These codes, or a 401, mean the grant itself is refused and become SourceAuthException.
        // Anything else becomes IOException carrying the status and error code.
        if (error is "invalid_grant" or "invalid_client" or "unauthorized_client" or "interaction_required"
            or "consent_required" or "login_required" || resp.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new Sources.SourceAuthException(
                connecting ? p.Name + " refused the sign-in (" + (error ?? ((int)resp.StatusCode).ToString()) + ")." : revoked, null);
        }
        throw new IOException($"{p.Name} could not be reached for sign-in ({(int)resp.StatusCode}{(error != null ? ", " + error : "")}).");
    }
}
