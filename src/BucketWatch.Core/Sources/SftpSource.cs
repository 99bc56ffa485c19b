using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;

namespace BucketWatch.Core.Sources;

/// <summary>
/// The SFTP source. The server's host key is verified against the fingerprint confirmed at
/// setup (trust on first use); a changed key is a hard stop, so a hijacked address cannot
/// receive requests.
/// </summary>
public sealed class SftpSource : IObjectSource
{
    public bool NeedsStableListing => true;

    private readonly Func<ISftpSession> _connect;
    public SftpSource(SftpConnectionInfo info) : this(() => SshSftpSession.Open(info)) { }
    public SftpSource(Func<ISftpSession> connect) => _connect = connect;

    /// <summary>Read at the moment the scan returns — never while it enumerates.</summary>
    private readonly List<string> _skipped = new();

    /// <summary>How deep a walk will go. Real folder trees stay well inside this; the bound
    /// is what stops a symbolic link that points into itself from running forever.</summary>
    public const int MaxDepth = 32;

    public string? ListingNote
    {
        get
        {
            if (_skipped.Count == 0) return null;
            return $"{_skipped.Count} folder(s) could not be read (no permission) and were skipped, " +
                   $"for example '{_skipped[0]}'. Give the account read access to them to receive their files.";
        }
    }

    /// <summary>
    /// A session cannot be shared between two operations running at the same time, so the
    /// scan lists on a connection of its own. Everything is walked in one session — the set
    /// is snapshotted up front and only enumerated afterwards.
    /// </summary>
    public async IAsyncEnumerable<RemoteObject> ListAsync(
        string? prefix, [EnumeratorCancellation] CancellationToken ct)
    {
        // The session calls are synchronous, so the whole walk runs on a pool thread and nothing
        // is yielded until every folder has been listed.
        var found = await Task.Run(() =>
        {
            var acc = new List<RemoteObject>();
            var skipped = new List<string>();
            using var s = _connect();
            // A null prefix lists from the root, and surrounding slashes are dropped, so "in/" and
            // "/in" both become "/in".
            Walk(s, "/" + (prefix ?? "").Trim('/'), 0, acc, skipped, ct);
            // The list is replaced only after a walk completes; a failed walk throws before this
            // point and leaves the previous note in place.
            lock (_skipped) { _skipped.Clear(); _skipped.AddRange(skipped); }
            return acc;
        }, ct).ConfigureAwait(false);
        foreach (var o in found) yield return o;
    }

    /// <summary>
    /// Depth is kept apart from the accumulator so a bound on how deep to go never masquerades
    /// as a bound on how long the walk may run. `skipped` collects folders that could not be
    /// read; the root itself is the caller's case.
    /// </summary>
    private static void Walk(ISftpSession s, string folder, int depth,
        List<RemoteObject> into, List<string> skipped, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The root is depth 0, so folders down to depth 32 are listed: 33 levels in all.
        if (depth > MaxDepth) return;
        IReadOnlyList<SftpEntry> entries;
        // Every folder except the root loses its trailing slash.
        try { entries = s.List(folder == "/" ? "/" : folder.TrimEnd('/')); }
        catch (DirectoryNotFoundException) when (depth > 0) { return; }
        catch (Exception ex) when (depth > 0
            && (ex is UnauthorizedAccessException or SftpPermissionDeniedException))
        { skipped.Add(folder.TrimStart('/')); return; }
        // Entries that are neither folders nor regular files are left out of the result.
        foreach (var e in entries)
        {
            // Keys are stored without the leading slash; each operation below adds it back. They
            // follow the folder as asked, not the server's full path, which resolves a linked folder.
            var path = folder.TrimEnd('/') + "/" + e.Name;
            if (e.IsDirectory) Walk(s, path, depth + 1, into, skipped, ct);
            else if (e.IsFile)
                into.Add(new RemoteObject(path.TrimStart('/'), e.Size, "", e.ModifiedUtc.ToUniversalTime()));
        }
    }

    public Task<RemoteDownload> OpenReadAsync(RemoteObject obj, CancellationToken ct) =>
        Task.Run(() =>
        {
            // The session is not disposed here because closing it would cut the stream. It passes
            // to OwnedStream with the stream, and is disposed only if the open fails.
            var s = _connect();
            Stream stream;
            try { stream = s.OpenRead("/" + obj.Key); }
            catch { s.Dispose(); throw; }
            return new RemoteDownload
            {
                Content = new OwnedStream(stream, s),
                Length = obj.Size,
            };
        }, ct);

    public Task DeleteAsync(RemoteObject obj, CancellationToken ct) =>
        Task.Run(() =>
        {
            // Each operation opens its own session, so deletes and moves never share one with a
            // running scan.
            using var s = _connect();
            s.Delete("/" + obj.Key);
        }, ct);

    public Task MoveAsync(RemoteObject obj, string newKey, CancellationToken ct) =>
        Task.Run(() =>
        {
            using var s = _connect();
            // "a/b/c.txt" becomes "/a/b/c.txt" with folder "/a/b". A bare "c.txt" gives folder "",
            // so nothing is created. The target always starts with "/", so LastIndexOf is never
            // -1.
            var target = "/" + newKey.TrimStart('/');
            var folder = target[..target.LastIndexOf('/')];
            if (folder.Length > 0) s.EnsureFolder(folder);
            s.Rename("/" + obj.Key, target);
        }, ct);

    /// <summary>The same shape OpenSSH prints, so both sides can be compared by eye.</summary>
    public static string Fingerprint(byte[] hostKey) =>
        "SHA256:" + Convert.ToBase64String(SHA256.HashData(hostKey)).TrimEnd('=');

    /// <summary>
    /// Connect once, answer the host-key challenge with "not trusted" and let the handshake
    /// fail — that is enough to learn the fingerprint.
    /// </summary>
    public static Task<(string? Fingerprint, string? Type, string? Error)> ProbeHostKeyAsync(
        string host, int port, CancellationToken ct) =>
        Task.Run<(string? Fingerprint, string? Type, string? Error)>(() =>
        {
            string? fingerprint = null; string? type = null;
            // The credentials are dummies; trust is refused before authentication, so they are
            // never checked.
            var info = new ConnectionInfo(host, port, "probe",
                new PasswordAuthenticationMethod("probe", "probe")) { Timeout = TimeSpan.FromSeconds(15) };
            using var c = new SftpClient(info);
            c.HostKeyReceived += (_, e) => { fingerprint = Fingerprint(e.HostKey); type = e.HostKeyName; e.CanTrust = false; };
            try { c.Connect(); }
            catch (Exception ex) when (fingerprint is null) { return (null, null, ex.Message.Split('\n')[0]); }
            catch { /* handshake fails after trust refused: expected, fingerprint is in hand */ }
            return (fingerprint, type, null);
        }, ct);
}

/// <summary>SSH.NET flavour. One client = one session; ISftpSession exists so session
/// handling can be driven from the test suite without a server.</summary>
internal sealed class SshSftpSession : ISftpSession
{
    private readonly SftpClient _client;
    private SshSftpSession(SftpClient c) => _client = c;

    public static ISftpSession Open(SftpConnectionInfo info)
    {
        // No pin means no connection at all, so no session is ever opened to an unconfirmed
        // server.
        if (string.IsNullOrWhiteSpace(info.HostKeyPin))
            throw new SourceAuthException(
                "The server's host key has not been confirmed yet. Open BucketWatch as administrator, " +
                "edit the watch and press 'Check the server key'.", null);
        var methods = new List<AuthenticationMethod>();
        // Text that looks like a PEM key is used as a private key; anything else is treated as a
        // password.
        if (info.Secret.TrimStart().StartsWith("-----BEGIN", StringComparison.Ordinal))
        {
            using var ms = new MemoryStream(Encoding.UTF8.GetBytes(info.Secret));
            PrivateKeyFile key;
            try { key = string.IsNullOrEmpty(info.Passphrase) ? new PrivateKeyFile(ms) : new PrivateKeyFile(ms, info.Passphrase); }
            catch (Exception ex) when (ex is SshException or InvalidOperationException or ArgumentException)
            { throw new SourceAuthException("The private key could not be read (wrong passphrase or an unsupported key format). Save the key again.", ex); }
            methods.Add(new PrivateKeyAuthenticationMethod(info.User, key));
        }
        else
        {
            // Some servers only answer password logins via keyboard-interactive, so both are offered.
            methods.Add(new PasswordAuthenticationMethod(info.User, info.Secret));
            var kb = new KeyboardInteractiveAuthenticationMethod(info.User);
            kb.AuthenticationPrompt += (_, e) => { foreach (var p in e.Prompts) p.Response = info.Secret; };
            methods.Add(kb);
        }
        var client = new SftpClient(new ConnectionInfo(info.Host, info.Port, info.User, methods.ToArray())
            { Timeout = TimeSpan.FromSeconds(30) });
        // Connecting may take up to 30 seconds, and each later operation up to 5 minutes.
        client.OperationTimeout = TimeSpan.FromMinutes(5);

        string? seen = null;
        bool trusted = false;
        client.HostKeyReceived += (_, e) =>
        {
            seen = SftpSource.Fingerprint(e.HostKey);
            // The comparison is ordinal, so the "SHA256:" prefix and the letter case must match
            // exactly. Only surrounding whitespace in the pin is ignored.
            trusted = string.Equals(seen, info.HostKeyPin.Trim(), StringComparison.Ordinal);
            e.CanTrust = trusted;                 // SSH.NET aborts the handshake when this is false
        };
        try { client.Connect(); }
        catch (SshAuthenticationException ex) { client.Dispose(); throw new SourceAuthException("The SFTP server refused the user name or password / key. Check the account, then save the password again.", ex); }
        catch (Exception ex) when (seen is not null && !trusted) { client.Dispose(); throw new SourceAuthException($"The server's host key changed (now {seen}). BucketWatch stops here so nothing is sent to a server it cannot recognise. If the change is expected, edit the watch and confirm the new key.", ex); }
        catch { client.Dispose(); throw; }
        return new SshSftpSession(client);
    }

    public IReadOnlyList<SftpEntry> List(string folder)
    {
        try
        {
            // "." and ".." are removed; without this, Walk would descend into the same folder and
            // its parent until MaxDepth.
            return _client.ListDirectory(folder)
                .Where(f => f.Name is not ("." or ".."))
                .Select(f => new SftpEntry(f.Name, f.FullName, f.IsDirectory, f.IsRegularFile,
                                           f.Length, f.LastWriteTimeUtc))
                .ToList();
        }
        catch (SftpPathNotFoundException ex)
        { throw new DirectoryNotFoundException($"The folder '{folder}' does not exist on the server.", ex); }
    }

    public Stream OpenRead(string path) => _client.OpenRead(path);
    public void Delete(string path) => _client.DeleteFile(path);
    public void Rename(string from, string to) => _client.RenameFile(from, to);

    public void EnsureFolder(string folder)
    {
        var cur = "";
        // "/a/b" checks "/a" and then "/a/b", and creates each one that is missing.
        foreach (var part in folder.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            cur += "/" + part;
            if (!_client.Exists(cur)) _client.CreateDirectory(cur);
        }
    }

    public void Dispose()
    {
        // Disconnect errors are swallowed so that the client is always disposed.
        try { if (_client.IsConnected) _client.Disconnect(); } catch { }
        _client.Dispose();
    }
}
