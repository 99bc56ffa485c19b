namespace BucketWatch.Core.Sources;

/// <summary>A source refused the credentials it was given.</summary>
public sealed class SourceAuthException : Exception
{
    /// <summary>
    /// Any underlying failure is kept as InnerException.
    /// </summary>
    public SourceAuthException(string message, Exception? inner = null) : base(message, inner) { }
}
