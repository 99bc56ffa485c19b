/*
 * SendAsync loops, building a new request from the factory on each try, until it gets a response
 * it should hand back. GetStringAsync reads the body and converts a non-success status through
 * Failure. The delay function can be passed in, so tests can skip the real waits.
 */
using System.Net;
using System.Net.Http.Headers;
using BucketWatch.Core.Sources;

namespace BucketWatch.Core.OAuth;

/// <summary>Calls a cloud drive's API with the bearer token of its sign-in. A 401 renews the
/// token once; 429 and 503 wait and try again. Each try sends a fresh request from the factory.</summary>
public sealed class ApiClient : IDisposable
{
    private const int MaxWaits = 4;
    private readonly HttpClient _http;
    private readonly OAuthTokenProvider _tokens;
    private readonly string _providerName;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    public ApiClient(HttpClient http, OAuthTokenProvider tokens, string providerName,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _http = http;
        _tokens = tokens;
        _providerName = providerName;
        // Defaults to Task.Delay, which ends early with a cancellation exception when ct is
        // cancelled.
        _delay = delay ?? ((t, ct) => Task.Delay(t, ct));
    }

    public async Task<HttpResponseMessage> SendAsync(Func<HttpRequestMessage> factory, CancellationToken ct,
        HttpCompletionOption option = HttpCompletionOption.ResponseContentRead)
    {
        var renewed = false;
        for (var waits = 0; ; )
        {
            var request = factory();
            // The token is fetched on every try, so after Invalidate the next try asks the
            // provider for a renewed one.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _tokens.GetAsync(ct).ConfigureAwait(false));
            var resp = await _http.SendAsync(request, option, ct).ConfigureAwait(false);
            // A second 401 in the same call falls through to the last branch and is returned to
            // the caller.
            if (resp.StatusCode == HttpStatusCode.Unauthorized && !renewed)
            {
                renewed = true;
                _tokens.Invalidate();
            }
            else if (resp.StatusCode is (HttpStatusCode)429 or HttpStatusCode.ServiceUnavailable && waits < MaxWaits)
            {
                // A Retry-After delay wins; otherwise waits double from 2 seconds: 2, 4, 8 and 16
                // seconds, after which the fifth 429 or 503 is returned.
                var wait = resp.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(2 << waits);
                waits++;
                resp.Dispose();
                await _delay(wait, ct).ConfigureAwait(false);
                continue;
            }
            else return resp;
            // Only the renewal path reaches this; its 401 response is released before the loop
            // sends again.
            resp.Dispose();
        }
    }

    public async Task<string> GetStringAsync(Func<HttpRequestMessage> factory, CancellationToken ct)
    {
        using var resp = await SendAsync(factory, ct).ConfigureAwait(false);
        var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode) throw Failure(resp.StatusCode, body);
        return body;
    }

    /// <summary>A refused sign-in becomes SourceAuthException; anything else an IOException that
    /// carries the status code.</summary>
    public Exception Failure(HttpStatusCode status, string body)
    {
        // Only the first 200 characters of the body go into the message; TrimEnd drops the
        // trailing ": " when the body is empty, giving for example "X answered 404 NotFound".
        var detail = body.Length > 200 ? body[..200] : body;
        if (status == HttpStatusCode.Unauthorized)
            return new SourceAuthException($"{_providerName} refused the sign-in ({(int)status}). Open BucketWatch as administrator, edit the watch and press Connect again.");
        return new IOException($"{_providerName} answered {(int)status} {status}: {detail}".TrimEnd(' ', ':'));
    }

    public void Dispose() => _http.Dispose();
}
