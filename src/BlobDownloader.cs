/*
 * Downloads API blobs with one downloader per user id, kept in a static dictionary, storing files
 * under blobs and blobsTmp subfolders named after that id and sending the user's bearer token with
 * each request.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace Desktop
{
    internal class BlobDownloader : Downloader
    {
        private static readonly object Lock = new object();
        private readonly Syncer _syncer;

        private BlobDownloader(Syncer syncer) : base(
            Path.Combine("blobs", syncer.User.UserId), Path.Combine("blobsTmp", syncer.User.UserId))
        {
            _syncer = syncer;
        }

        public static BlobDownloader GetInstance(Syncer syncer)
        {
            lock (Lock)
            {
                // A later call for the same user id returns the first downloader, which keeps its
                // original Syncer and ignores the one passed.
                if (!Instances.ContainsKey(syncer.User.UserId))
                {
                    Instances[syncer.User.UserId] = new BlobDownloader(syncer);
                }
                return Instances[syncer.User.UserId];
            }
        }

        protected override System.Uri MangleUrl(string url)
        {
            // Only API blob URLs are accepted; anything else fails the check.
            Check.True(Host.IsApiBlobUrl(url));
            return new System.Uri(url);
        }

        public static string GetApiBlobUrl(string threadId, string secretPath, string hash)
        {
            // Example: threadId T, hash H and no secret give ApiBaseUrl/2/blob/T/H; with secret S
            // the result ends in ?s=S.
            var url = string.IsNullOrEmpty(secretPath) ?
                string.Format("{0}/2/blob/{1}/{2}", Host.ApiBaseUrl, threadId, hash) :
                string.Format("{0}/2/blob/{1}/{2}?s={3}", Host.ApiBaseUrl, threadId, hash, secretPath);
            Check.True(Host.IsApiBlobUrl(url));
            return url;
        }

        private static readonly Dictionary<string, BlobDownloader> Instances = new Dictionary<string, BlobDownloader>();

        protected override WebClient CreateWebClient()
        {
            var webClient = base.CreateWebClient();
            // The token is read each time a client is created, so a changed token on the Syncer's
            // User is picked up by later downloads.
            webClient.Headers.Add("Authorization", string.Format("Bearer {0}", _syncer.User.AuthToken));
            webClient.Headers.Add("User-Agent", Build.GetMiscUserAgent());
            webClient.Headers.Add("X-Quip-Device-Version", DeviceVersion.Instance().GetDeviceVersion());
            return webClient;
        }
    }
}
