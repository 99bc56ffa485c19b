/*
 * Wraps one S3 bucket behind IObjectSource through a single client that the constructor builds,
 * every call shares and Dispose releases. ListAsync pages through keys with continuation tokens
 * and yields file entries only. OpenReadAsync streams one object and attaches an expected MD5 when
 * the ETag can serve as one. MoveAsync is a copy followed by a delete of the same key.
 */
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using System.Linq;

namespace BucketWatch.Core.Sources;

/// <summary>
/// IObjectSource over an S3-compatible bucket (AWS S3, MinIO, Cloudflare R2, Backblaze B2, DO Spaces).
/// Credentials are plain AccessKey/SecretKey — no AssumeRole, no account rotation.
/// </summary>
public sealed class S3Source : IObjectSource, IDisposable
{
    private readonly AmazonS3Client _client;
    private readonly string _bucket;

    /// <summary>
    /// With a serviceUrl, the client uses that endpoint and signs for the given region; without
    /// one, the region alone selects the endpoint. A blank region falls back to "us-east-1" either
    /// way, and the bucket name is stored untrimmed.
    /// </summary>
    public S3Source(string bucket, string region, string accessKeyId, string secretKey, string? serviceUrl = null)
    {
        _bucket = bucket;
        var config = new AmazonS3Config();
        if (!string.IsNullOrWhiteSpace(serviceUrl))
        {
            config.ServiceURL = serviceUrl.Trim();
            config.ForcePathStyle = true;                 // MinIO / R2 / Backblaze
            config.AuthenticationRegion = string.IsNullOrWhiteSpace(region) ? "us-east-1" : region.Trim();
        }
        else
        {
            config.RegionEndpoint = RegionEndpoint.GetBySystemName(string.IsNullOrWhiteSpace(region) ? "us-east-1" : region.Trim());
        }
        _client = new AmazonS3Client(new BasicAWSCredentials(accessKeyId.Trim(), secretKey.Trim()), config);
    }

    /// <summary>
    /// Each page's NextContinuationToken feeds the next request until the response stops reporting
    /// truncation; an empty prefix is sent as null, so the whole bucket is listed.
    /// </summary>
    public async IAsyncEnumerable<RemoteObject> ListAsync(string? prefix, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        string? token = null;
        do
        {
            var resp = await _client.ListObjectsV2Async(new ListObjectsV2Request
            {
                BucketName = _bucket,
                Prefix = string.IsNullOrEmpty(prefix) ? null : prefix,
                ContinuationToken = token
            }, ct).ConfigureAwait(false);

            // A page with a null object list counts as empty, so paging still reaches the token
            // check below.
            foreach (var o in resp.S3Objects ?? new List<S3Object>())
            {
                if (o.Key.EndsWith('/')) continue;          // skip folder markers
                // A missing size becomes 0, a missing ETag becomes empty, and a missing timestamp
                // becomes DateTime.MinValue before the UTC conversion.
                yield return new RemoteObject(o.Key, o.Size ?? 0, (o.ETag ?? "").Trim('"'),
                                              (o.LastModified ?? DateTime.MinValue).ToUniversalTime());
            }
            // IsTruncated is nullable, so only an explicit true requests another page.
            token = resp.IsTruncated == true ? resp.NextContinuationToken : null;
        } while (token != null);
    }

    public async Task<RemoteDownload> OpenReadAsync(RemoteObject obj, CancellationToken ct)
    {
        var resp = await _client.GetObjectAsync(new GetObjectRequest { BucketName = _bucket, Key = obj.Key }, ct).ConfigureAwait(false);
        // The GET response's ETag is preferred, with the listed ETag as a fallback.
        var etag = (resp.ETag ?? obj.ETag).Trim('"');

        // ETag is the MD5 only for plain, non-multipart uploads. For SSE-KMS or SSE-C objects the
        // ETag is not the plaintext MD5, so expose it only when the server confirmed no encryption.
        var kmsEncrypted = resp.ServerSideEncryptionMethod != null &&
                           resp.ServerSideEncryptionMethod.Value.StartsWith("aws:kms", StringComparison.OrdinalIgnoreCase);
        var ssecEncrypted = !string.IsNullOrEmpty(resp.ServerSideEncryptionCustomerMethod?.Value);
        // A plain 32-hex-character ETag decodes to 16 bytes, while a multipart ETag such as one
        // ending in "-3" is longer and contains a dash, so it yields null.
        byte[]? etagMd5 = !kmsEncrypted && !ssecEncrypted && etag.Length == 32 && IsHex(etag)
            ? Convert.FromHexString(etag)
            : null;

        // The caller receives the live response stream and reads it, checking ExpectedMd5 if it is
        // set.
        return new RemoteDownload
        {
            Content = resp.ResponseStream,
            Length = resp.ContentLength,
            ExpectedMd5 = etagMd5
        };
    }

    public async Task DeleteAsync(RemoteObject obj, CancellationToken ct)
    {
        await _client.DeleteObjectAsync(new DeleteObjectRequest { BucketName = _bucket, Key = obj.Key }, ct).ConfigureAwait(false);
    }

    public async Task MoveAsync(RemoteObject obj, string newKey, CancellationToken ct)
    {
        // S3 has no rename: copy to the new key, then delete the original.
        await _client.CopyObjectAsync(new CopyObjectRequest
        {
            SourceBucket = _bucket, SourceKey = obj.Key,
            DestinationBucket = _bucket, DestinationKey = newKey
        }, ct).ConfigureAwait(false);
        // If the copy throws, the original is never deleted; if the delete throws, the object
        // remains under both keys.
        await DeleteAsync(obj, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// An empty string passes this check, which is why the length test runs first.
    /// </summary>
    private static bool IsHex(string s) => s.All(Uri.IsHexDigit);
    public void Dispose() => _client.Dispose();
}
