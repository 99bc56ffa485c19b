using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace BucketWatch.Core.OAuth;

/// <summary>The interactive part of the sign-in: the PKCE pair, the authorization
/// URL and the single-use localhost answer catcher.</summary>
public static class OAuthFlow
{
    /// <summary>
    /// 48 random bytes encode to exactly 64 base64url characters with no padding, which is inside
    /// PKCE's 43 to 128 character range for a verifier.
    /// </summary>
    public static string NewVerifier() => Base64Url(RandomNumberGenerator.GetBytes(48));

    /// <summary>
    /// S256 challenge: SHA-256 of the verifier's ASCII bytes, base64url without padding. The
    /// 32-byte hash always gives 43 characters.
    /// </summary>
    public static string Challenge(string verifier)
        => Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    /// <summary>
    /// 16 bytes give 24 base64 characters; trimming "==" leaves 22.
    /// </summary>
    public static string NewState() => Base64Url(RandomNumberGenerator.GetBytes(16));

    public static string BuildAuthUrl(OAuthProvider p, string redirectUri,
        string state, string verifier)
    {
        var parts = new List<KeyValuePair<string, string>>
        {
            new("client_id", p.ClientId),
            new("response_type", "code"),
            new("redirect_uri", redirectUri),
            new("scope", p.Scope),
            new("state", state),
            new("code_challenge", Challenge(verifier)),
            new("code_challenge_method", "S256"),
        };
        // Extra parameters are appended, not merged, so a key that is already in the list would
        // appear twice in the URL.
        if (p.ExtraAuthParams != null)
            parts.AddRange(p.ExtraAuthParams);
        // AuthUrl may already carry a query string; the parameters then continue it with "&".
        return p.AuthUrl + (p.AuthUrl.Contains('?') ? "&" : "?")
            + string.Join("&", parts.Select(kv => Uri.EscapeDataString(kv.Key) + "="
                + Uri.EscapeDataString(kv.Value)));
    }

    /// <summary>Runs the whole dance. <paramref name="showUrl"/> is how the UI gets
    /// to open the browser (a console writes it, the dialog opens it).</summary>
    public static async Task<TokenResponse> AuthorizeAsync(OAuthProvider p, HttpClient http,
        Func<string, Task> showUrl, TimeSpan timeout, CancellationToken ct)
    {
        if (!p.IsConfigured)
            throw new InvalidOperationException(p.Name + " sign-in is not available in this build.");

        (TcpListener listener, int port) = Listen(p.FixedPorts);
#if NETFRAMEWORK
        using var _ = new ListenerStop(listener);
#else
        using var _ = listener;
#endif
        // This exact string goes both into the authorization URL and into the code exchange, so it
        // is built once and reused.
        string redirect = $"http://{p.RedirectHost}:{port}/";
        string verifier = NewVerifier();
        string state = NewState();

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timeout bounds only the wait for the browser. The token exchange below runs on the
        // caller's token alone.
        cts.CancelAfter(timeout);
        await showUrl(BuildAuthUrl(p, redirect, state, verifier)).ConfigureAwait(false);
        var query = await WaitForRedirectAsync(listener, cts.Token).ConfigureAwait(false);

        if (query.TryGetValue("error", out var err))
        {
            query.TryGetValue("error_description", out var desc);
            throw new InvalidOperationException(
                p.Name + " reported: " + err + (desc != null ? " - " + desc : ""));
        }
        // A missing state and a state of a different length both fail here, before any code is
        // used.
        if (!query.TryGetValue("state", out var got) || !CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(got), Encoding.ASCII.GetBytes(state)))
            throw new InvalidOperationException(
                "The sign-in answer did not match this request (wrong state) and was ignored.");
        if (!query.TryGetValue("code", out var code) || code.Length == 0)
            throw new InvalidOperationException(p.Name + " sent no authorization code.");

        return await OAuthTokenEndpoint.ExchangeCodeAsync(
            http, p, code, redirect, verifier, ct).ConfigureAwait(false);
    }

    private static (TcpListener, int) Listen(int[]? fixedPorts)
    {
        // Without fixed ports, port 0 lets the system pick a free one. Fixed ports are tried in
        // order, and the first that binds wins.
        foreach (int port in fixedPorts ?? [0])
        {
            var l = new TcpListener(IPAddress.Loopback, port);
            // Stop releases a listener that failed to bind before the next port is tried.
            try { l.Start(); return (l, ((IPEndPoint)l.LocalEndpoint).Port); }
            catch (SocketException) { l.Stop(); }
        }
        throw new IOException("No free local port for the sign-in answer. Close the other BucketWatch window "
            + "that is signing in and try again.");
    }

    // Waits for THE request that carries the answer. Browsers open speculative
    // connections that just close again, so this loops over accepts instead
    // of reading the first one only.
    private static async Task<Dictionary<string, string>> WaitForRedirectAsync(
        TcpListener listener, CancellationToken ct)
    {
        while (true)
        {
            using TcpClient client = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
            client.ReceiveTimeout = 5000;
            using NetworkStream stream = client.GetStream();
            using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // ReceiveTimeout does not apply to async reads, so this token stops a stalled
            // connection after the same 5 seconds.
            readCts.CancelAfter(client.ReceiveTimeout);

            var buf = new byte[8192];
            var sb = new StringBuilder();
            // A read error or a per-connection timeout only drops this connection. Only the outer
            // token ends the wait.
            try
            {
                // Reads until the header ends or about 16000 characters arrive. Only the request
                // line is used.
                while (!sb.ToString().Contains("\r\n\r\n") && sb.Length < 16000)
                {
                    int n = await stream.ReadAsync(buf, readCts.Token).ConfigureAwait(false);
                    if (n == 0) break;
                    sb.Append(Encoding.ASCII.GetString(buf, 0, n));
                }
            }
            catch (IOException) { continue; }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { continue; }

            string[] requestLine = sb.ToString().Split("\r\n")[0].Split(' ');
            var query = new Dictionary<string, string>(StringComparer.Ordinal);
            if (requestLine.Length >= 2 && requestLine[0] == "GET" && requestLine[1].Contains('?'))
            {
                string qs = requestLine[1][(requestLine[1].IndexOf('?') + 1)..];
                foreach (string pair in qs.Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = pair.IndexOf('=');
                    // '+' becomes a space before unescaping, as in form encoding. A key without
                    // '=' maps to "".
                    string k = Uri.UnescapeDataString((eq < 0 ? pair : pair[..eq]).Replace('+', ' '));
                    string v = eq < 0 ? "" : Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' '));
                    // A repeated key keeps its last value.
                    query[k] = v;
                }
            }

            // Requests without code or error get an empty page and the loop keeps waiting.
            bool ours = query.ContainsKey("code") || query.ContainsKey("error");
            // An error answer (consent denied, say) is not a connection.
            string body = ours
                ? "<html><body style=\"font-family:sans-serif\"><h3>BucketWatch is "
                  + (query.ContainsKey("error") ? "not connected: the sign-in did not finish.</h3>" : "connected.</h3>")
                  + "<p>You can close this window and go back to BucketWatch.</p></body></html>"
                : "<html><body></body></html>";
            byte[] bodyBytes = Encoding.UTF8.GetBytes(body);
            byte[] head = Encoding.ASCII.GetBytes(
                "HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: "
                + bodyBytes.Length + "\r\nConnection: close\r\n\r\n");
            // The browser may already have closed the connection. The answer still counts.
            try
            {
                await stream.WriteAsync(head, ct).ConfigureAwait(false);
                await stream.WriteAsync(bodyBytes, ct).ConfigureAwait(false);
            }
            catch (IOException) { }

            if (ours) return query;
        }
    }

    private static string Base64Url(byte[] b)
        => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
