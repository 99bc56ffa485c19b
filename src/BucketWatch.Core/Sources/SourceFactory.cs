using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using BucketWatch.Core.Config;
using BucketWatch.Core.OAuth;

namespace BucketWatch.Core.Sources
{
    /// <summary>
    /// Builds the IObjectSource for a watch, so the provider choice lives in one place.
    ///
    /// For OAuth providers (OneDrive, Google Drive, Dropbox) the interactive sign-in
    /// happens first and hands over an OAuthGrant. CreateFromStore loads a stored
    /// grant, so runs work without asking questions.
    /// </summary>
    public static class SourceFactory
    {
        /// <summary>
        /// Builds a source and, if the configuration cannot be used, a short message
        /// saying why. The secret is the access key or shared access signature token.
        /// </summary>
        public static IObjectSource Create(WatchConfig w, string secret, out string problem, string accessKeyId = null)
            => Create(w, new SourceSecrets(secret, accessKeyId), out problem);

        /// <summary>
        /// On success problem stays null. On failure the result is null and problem says why. Each
        /// check returns at the first failure, so only one problem is reported.
        /// </summary>
        public static IObjectSource Create(WatchConfig w, SourceSecrets s, out string problem, SourceBuildOptions o = null)
        {
            problem = null;
            // A null secret becomes "" so the Length checks below treat a missing secret as empty.
            string secret = s.Secret ?? "";

            switch (w.Source)
            {
                case SourceKind.AzureBlob:
                    if (!Uri.TryCreate(w.AzureContainerUrl, UriKind.Absolute, out _))
                    {
                        problem = "The container URL is not a valid address (https://account.blob.core.windows.net/container).";
                        return null;
                    }
                    if (secret.Length == 0)
                    {
                        problem = "The SAS token is missing.";
                        return null;
                    }
                    return new AzureBlobSource(w.AzureContainerUrl, secret);

                case SourceKind.AmazonS3:
                    if (w.S3Bucket.Trim().Length == 0)
                    {
                        problem = "The bucket name is missing.";
                        return null;
                    }
                    if (string.IsNullOrWhiteSpace(s.KeyId) || secret.Length == 0)
                    {
                        problem = "The access key id or the secret access key is missing.";
                        return null;
                    }
                    return new S3Source(w.S3Bucket.Trim(), w.S3Region, s.KeyId, secret, w.S3ServiceUrl);

                case SourceKind.Sftp:
                    if (w.SftpHost.Trim().Length == 0 || w.SftpUser.Trim().Length == 0)
                    {
                        problem = "The SFTP server or the user name is missing.";
                        return null;
                    }
                    if (secret.Length == 0)
                    {
                        problem = "The SFTP password or private key is missing.";
                        return null;
                    }
                    // A session handed in is used as it is; without one the source
                    // opens a connection of its own.
                    if (o?.SftpSession != null)
                        return new SftpSource(o.SftpSession);
                    string host = w.SftpHost.Trim();
                    // A port outside 1 to 65535, including an unset 0, falls back to 22. So 0 or
                    // 70000 both give 22, while 2222 stays.
                    int port = w.SftpPort > 0 && w.SftpPort <= IPEndPoint.MaxPort ? w.SftpPort : 22;
                    return new SftpSource(new SftpConnectionInfo(
                        host, port, w.SftpUser.Trim(), w.SftpHostKey, secret, s.Passphrase));

                case SourceKind.WebDav:
                    if (!Uri.TryCreate(w.WebDavUrl.Trim(), UriKind.Absolute, out Uri dav)
                        || (dav.Scheme != Uri.UriSchemeHttps && dav.Scheme != Uri.UriSchemeHttp))
                    {
                        problem = "The WebDAV address is not valid (https://server/path).";
                        return null;
                    }
                    // A password is required only with a user name; no user name means an
                    // anonymous share.
                    if (w.WebDavUser.Trim().Length > 0 && secret.Length == 0)
                    {
                        problem = "The WebDAV password is missing.";
                        return null;
                    }
                    // The address goes in untrimmed because the WebDavSource constructor trims it
                    // itself.
                    return new WebDavSource(w.WebDavUrl, w.WebDavUser.Trim(), secret, o?.Handler);

                case SourceKind.OneDrive:
                case SourceKind.GoogleDrive:
                case SourceKind.Dropbox:
                    return CreateOAuth(w, s, out problem, o);
            }

            // Reached only for a kind that no case above handles.
            problem = "Unknown source type.";
            return null;
        }

        private static IObjectSource CreateOAuth(WatchConfig w, SourceSecrets s, out string problem, SourceBuildOptions o)
        {
            problem = null;
            // A provider handed in through the options wins over the one registered for the kind.
            OAuthProvider provider = o?.Provider ?? OAuthProviders.For(w.Source);
            if (!provider.IsConfigured)
            {
                problem = SourceKinds.Label(w.Source) + " sign-in is not available in this build of BucketWatch.";
                return null;
            }
            // A grant without a refresh token counts as not connected.
            if (s.Grant == null || string.IsNullOrEmpty(s.Grant.RefreshToken))
            {
                problem = "Not connected to " + SourceKinds.Label(w.Source)
                        + " yet. Open BucketWatch as administrator, edit the watch and press Connect.";
                return null;
            }

            // With a handler handed in the client uses it (and leaves it undisposed);
            // without one the client makes its own.
            var http = o?.Handler != null ? new HttpClient(o.Handler, disposeHandler: false) : new HttpClient();
            // Thirty minutes per request, the same limit the WebDAV client uses.
            http.Timeout = TimeSpan.FromMinutes(30);
            http.DefaultRequestHeaders.UserAgent.ParseAdd("BucketWatch");
            var tokens = new OAuthTokenProvider(provider, s.Grant, http, o?.PersistGrant, o?.Now);
            var api = new ApiClient(http, tokens, provider.Name, o?.Delay);

            switch (w.Source)
            {
                case SourceKind.OneDrive:
                    return new OneDriveSource(api, w.CloudSite, w.CloudLibrary, o?.GraphRoot);
                case SourceKind.GoogleDrive:
                    return new GoogleDriveSource(api, o?.DriveRoot);
                // Only OneDrive, Google Drive and Dropbox reach this method, so the default branch
                // is Dropbox.
                default:
                    return new DropboxSource(api, o?.DropboxApiRoot, o?.DropboxContentRoot);
            }
        }

        /// <summary>
        /// Builds a source whose credentials come from the credential store (or, for
        /// OAuth providers, the token store) where they were saved earlier.
        /// </summary>
        public static IObjectSource CreateFromStore(WatchConfig w, out string problem, string credentialPath = null, string tokenPath = null, SourceBuildOptions options = null)
        {
            problem = null;

            if (SourceKinds.IsOAuth(w.Source))
            {
                // When no grant is loaded, problem carries the message from TokenStore.
                OAuthGrant grant = TokenStore.TryLoad(w.OAuthKey, out problem, tokenPath);
                if (grant == null)
                    return null;

                // A run reads the grant once and, if the provider rotated it, must
                // write the new one back or the next run sees a token that no longer
                // exists.
                options = new SourceBuildOptions
                {
                    Handler = options?.Handler,
                    Provider = options?.Provider,
                    GraphRoot = options?.GraphRoot,
                    DriveRoot = options?.DriveRoot,
                    DropboxApiRoot = options?.DropboxApiRoot,
                    DropboxContentRoot = options?.DropboxContentRoot,
                    Now = options?.Now,
                    Delay = options?.Delay,
                    PersistGrant = g => TokenStore.Save(w.OAuthKey, g, tokenPath),
                };
                // An OAuth source carries only the grant, with no password, key id or passphrase.
                return Create(w, new SourceSecrets(null, null, null, grant), out problem, options);
            }

            // Anonymous WebDAV (no user name) needs no password from the credential store.
            string password = null;
            // The password is read for every kind except WebDAV without a user name. That case
            // goes on with a null password, which Create turns into "".
            if (w.Source != SourceKind.WebDav || w.WebDavUser.Trim().Length > 0)
            {
                // A missing secret stops the build, with the message from the store in problem.
                if ((password = CredentialStore.TryGet(w.SecretKey, out problem, credentialPath)) == null)
                    return null;
            }

            string keyId = null, passphrase = null;
            if (w.Source == SourceKind.AmazonS3)
            {
                // S3 also needs the access key id, which is stored under its own key.
                if ((keyId = CredentialStore.TryGet(w.KeyIdKey, out problem, credentialPath)) == null)
                    return null;
            }
            if (w.Source == SourceKind.Sftp)
                passphrase = CredentialStore.TryGet(w.PassphraseKey, out _, credentialPath);   // optional

            return Create(w, new SourceSecrets(password, keyId, passphrase), out problem, options);
        }
    }
}
