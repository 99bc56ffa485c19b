#if NETFRAMEWORK
using System.Net;
using System.Net.Sockets;
using BucketWatch.Core.Sources;

namespace BucketWatch.Core;

/// <summary>What .NET Framework 4.8 lacks of the newer APIs the code calls, and that the polyfill
/// packages do not bring.</summary>
public static class NetFrameworkCompat
{
    // Default interface members need a newer runtime: the source's own property, else the default.
    extension(IObjectSource source)
    {
        public bool CanChange => Own(source, "CanChange", true);
        public bool NeedsStableListing => Own(source, "NeedsStableListing", false);
        public string? ListingNote => Own<string?>(source, "ListingNote", null);
    }

    private static T Own<T>(IObjectSource source, string name, T fallback) =>
        source.GetType().GetProperty(name) is { } p ? (T)p.GetValue(source)! : fallback;

    extension(TcpListener listener)
    {
        /// <summary>Stops the listener when the token is cancelled.</summary>
        public async Task<TcpClient> AcceptTcpClientAsync(CancellationToken ct)
        {
            using (ct.Register(listener.Stop))
            {
                try { return await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch (Exception) when (ct.IsCancellationRequested) { throw new OperationCanceledException(ct); }
            }
        }
    }

    extension(HttpStatusCode)
    {
        public static HttpStatusCode MultiStatus => (HttpStatusCode)207;
    }
}

/// <summary>TcpListener is not IDisposable here: this stops it at the end of a using.</summary>
internal sealed class ListenerStop(TcpListener listener) : IDisposable
{
    public void Dispose() => listener.Stop();
}
#endif
