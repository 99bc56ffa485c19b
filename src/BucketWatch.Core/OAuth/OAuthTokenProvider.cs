using BucketWatch.Core.Sources;
using Serilog;

namespace BucketWatch.Core.OAuth;

/// <summary>Hands out a short-lived access token and renews it before it lapses.
/// One per source, per provider; the grant is what outlives us.</summary>
public sealed class OAuthTokenProvider
{
    private readonly OAuthProvider _p;
    private readonly OAuthGrant _grant;
    private readonly HttpClient _http;
    private readonly Action<OAuthGrant>? _persist;
    /// <summary>
    /// Serialises renewals, so each instance has at most one refresh request in flight.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Func<DateTime> _now;

    private string? _access;
    private DateTime _expires;

    public OAuthTokenProvider(OAuthProvider provider, OAuthGrant grant, HttpClient http,
        Action<OAuthGrant>? persist = null, Func<DateTime>? now = null)
    {
        _p = provider;
        _grant = grant;
        _http = http;
        _persist = persist;
        // UTC by default. _expires is always computed with this same clock.
        _now = now ?? (() => DateTime.UtcNow);
    }

    /// <summary>The grant as it is by now. <see cref="OAuthTokenEndpoint.RefreshAsync"/>
    /// may have rotated the refresh token since the sign-in, and that
    /// rotated one is the one to keep once this run is over.</summary>
    public OAuthGrant Grant => _grant;

    /// <returns>A valid access token, renewed if the current one is about to lapse.</returns>
    public async Task<string> GetAsync(CancellationToken ct)
    {
        // Renews two minutes early. A 3600-second token fetched at 10:00 is served until 10:58.
        if (_access != null && _now() < _expires - TimeSpan.FromMinutes(2))
            return _access;

        // The check above runs outside the lock, so it is repeated inside.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Only one caller renews when several see the expiry at the same moment.
            if (_access != null && _now() < _expires - TimeSpan.FromMinutes(2))
                return _access;
            // An empty refresh token fails without a network call.
            if (string.IsNullOrEmpty(_grant.RefreshToken))
                throw new SourceAuthException("The " + _p.Name + " connection is missing. Open BucketWatch as administrator, edit the watch and press Connect.", null);

            TokenResponse t = await OAuthTokenEndpoint.RefreshAsync(
                _http, _p, _grant.RefreshToken, ct).ConfigureAwait(false);
            _access = t.AccessToken;
            // Expiry counts from when the response arrives, so it errs slightly early.
            _expires = _now() + t.ExpiresIn;
            // A response without refresh_token, or with the same one, leaves the grant unchanged
            // and nothing is persisted.
            if (!string.IsNullOrEmpty(t.RefreshToken) && t.RefreshToken != _grant.RefreshToken)
            {
                // The provider rotated the refresh token: keep the new one.
                _grant.RefreshToken = t.RefreshToken;

                // That new grant is what keeps the sign-in next time, so it is
                // written out right away instead of at the end of the run.
                try { _persist?.Invoke(_grant); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                    or System.Security.Cryptography.CryptographicException)
                {
                    // The values themselves are never logged.
                    Log.Warning("Saving a renewed {Provider} sign-in failed ({Error}); the old one stays valid for a while and is replaced at the next renewal",
                        _p.Name, ex.GetType().Name);
                }
            }
            // Even if persisting failed, the in-memory grant already holds the rotated token, so
            // Grant returns it.
            return _access;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>A call came back 401: the cached access token is no good any
    /// more, so the next <see cref="GetAsync"/> renews it.</summary>
    public void Invalidate() => _access = null;
}
