/*
 * Tests BlobDownloader and CdnDownloader against files that the shared test server serves, plus
 * the URL rules that decide what DownloadWindow downloads. Each blob gets a random hash, so tests
 * never share a file or a cache entry. Downloads report through a callback with a local path, or
 * null on failure, and the Download helper waits for it through ServerFixture.Await. Cache hits
 * and shared in-flight downloads are observed by deleting the server's copy or by timing the
 * callbacks.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace Desktop.Tests
{
    [Collection("Server")]
    public class DownloadTests
    {
        private readonly ServerFixture _fixture;

        public DownloadTests(ServerFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// The default is 64 random bytes stored at blob/threadA1/&lt;hash&gt;; the URL is built by
        /// BlobDownloader itself so it matches what the downloader expects.
        /// </summary>
        private (string Url, string Hash, byte[] Content) PutBlob(int size = 64)
        {
            var hash = Guid.NewGuid().ToString("N");
            var content = new byte[size];
            new Random().NextBytes(content);
            _fixture.Server.PutFile($"blob/threadA1/{hash}", content);
            return (BlobDownloader.GetApiBlobUrl("threadA1", null, hash), hash, content);
        }

        private static string Download(Downloader downloader, string url)
        {
            return ServerFixture.Await<string>(done => downloader.DownloadFileAsync(url, (u, path) => done(path)));
        }

        [Fact]
        public void BlobIsDownloadedWithTheUsersToken()
        {
            var blob = PutBlob();
            // An empty token should make the server refuse the blob, so the null result shows the
            // user's token is what gets the file.
            var tokenless = new Syncer(new User("tokenless", "", "", "", "", false, false));

            var path = Download(BlobDownloader.GetInstance(_fixture.Syncer), blob.Url);

            Assert.Equal(blob.Content, File.ReadAllBytes(path));
            Assert.Null(Download(BlobDownloader.GetInstance(tokenless), blob.Url));
        }

        [Fact]
        public void SecondBlobDownloadIsServedFromTheCache()
        {
            var blob = PutBlob();
            var downloader = BlobDownloader.GetInstance(_fixture.Syncer);
            var first = Download(downloader, blob.Url);
            // The server's copy is gone, so the second request can only succeed from the local
            // cache.
            File.Delete(Path.Combine(_fixture.Server.Folder, "blob", "threadA1", blob.Hash));

            string second = null;
            // The callback is not awaited and second is read at once, so a cache hit must call
            // back before DownloadFileAsync returns.
            downloader.DownloadFileAsync(blob.Url, (url, path) => second = path);

            Assert.NotNull(first);
            Assert.Equal(first, second);
        }

        [Fact]
        public void ConcurrentBlobDownloadsShareOneDownload()
        {
            // 4 << 20 is 4 MiB, large enough that the first download is still running when the
            // second request starts.
            var blob = PutBlob(4 << 20);
            var downloader = BlobDownloader.GetInstance(_fixture.Syncer);
            var paths = new string[2];
            var done = new CountdownEvent(2);

            downloader.DownloadFileAsync(blob.Url, (url, path) => { paths[0] = path; done.Signal(); });
            downloader.DownloadFileAsync(blob.Url, (url, path) => { paths[1] = path; done.Signal(); });

            // A count still at 2 means neither request called back synchronously; both are left
            // waiting on one transfer, and the test waits up to 20 seconds for them.
            Assert.Equal(2, done.CurrentCount);
            Assert.True(done.Wait(TimeSpan.FromSeconds(20)));
            Assert.NotNull(paths[0]);
            Assert.Equal(paths[0], paths[1]);
            Assert.Equal(blob.Content, File.ReadAllBytes(paths[0]));
        }

        [Fact]
        public void FailedBlobDownloadGivesNoPathAndLeavesNoFile()
        {
            var hash = Guid.NewGuid().ToString("N");
            var url = BlobDownloader.GetApiBlobUrl("threadA1", null, hash);
            var downloader = BlobDownloader.GetInstance(_fixture.Syncer);

            Assert.Null(Download(downloader, url));
            // Neither the final cache path nor the temporary file under blobsTmp/<user id>/<hash>
            // may be left behind by a download the server refused.
            Assert.False(File.Exists(downloader.GetFilePath(url)));
            Assert.False(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "blobsTmp", _fixture.User.UserId, hash)));
        }

        [Fact]
        public void CdnFileIsDownloaded()
        {
            var name = Guid.NewGuid().ToString("N") + ".js";
            _fixture.Server.PutFile(name, "cdn file");
            var downloader = CdnDownloader.GetInstance();

            // This passes only if the CDN base URL leads to the test server, where PutFile put the
            // file at the root.
            var path = Download(downloader, Host.CdnBaseUrl + "/" + name);
            try
            {
                Assert.Equal("cdn file", File.ReadAllText(path));
            }
            finally
            {
                // The downloaded copy is removed here so repeated runs do not pile up files.
                File.Delete(path);
            }
        }

        [Fact]
        public void ShouldDownloadUrlTakesWebBlobsAndCdnFiles()
        {
            var web = Host.WebBaseUrl;
            var cdn = Host.CdnBaseUrl;
            var otherPort = new UriBuilder(cdn) { Port = new Uri(cdn).Port + 1 }.Uri.GetLeftPart(UriPartial.Authority);

            // Accepted are web blob URLs of exactly blob/<thread>/<hash> and files at the CDN
            // root; a #noloop fragment, an extra or different path segment, a subfolder or another
            // port all refuse.
            Assert.True(DownloadWindow.ShouldDownloadUrl(web + "/blob/threadA1/hash"));
            Assert.True(DownloadWindow.ShouldDownloadUrl(cdn + "/file.pdf"));
            Assert.False(DownloadWindow.ShouldDownloadUrl(web + "/blob/threadA1/hash#noloop"));
            Assert.False(DownloadWindow.ShouldDownloadUrl(cdn + "/file.pdf#noloop"));
            Assert.False(DownloadWindow.ShouldDownloadUrl(web + "/blob/threadA1/hash/extra"));
            Assert.False(DownloadWindow.ShouldDownloadUrl(web + "/other/threadA1/hash"));
            Assert.False(DownloadWindow.ShouldDownloadUrl(cdn + "/folder/file.pdf"));
            Assert.False(DownloadWindow.ShouldDownloadUrl(otherPort + "/file.pdf"));
        }
    }
}
