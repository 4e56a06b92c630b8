/*
 * Caches downloaded files in a folder beside the executable, naming each by the last segment of
 * its id URL. Files are fetched into a temporary folder and moved into the cache only after a
 * whole download. Requests for the same file while it is downloading join one shared list of
 * callbacks. That list is taken out under the lock and each callback is called with the path, or
 * null on failure. Subclasses map ids to real URIs through MangleUrl and may replace the
 * WebClient.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Desktop
{
    public abstract class Downloader
    {
        private readonly object _lock = new object();
        /// <summary>
        /// Keys are final cache paths of downloads in progress, each holding the callbacks waiting
        /// on it; a key being present is what makes a later request join rather than start a second
        /// download.
        /// </summary>
        private readonly IDictionary<string, IList<Delegate>> _pathToDelegates = new Dictionary<string, IList<Delegate>>();

        private readonly string _subfolder;
        private readonly string _tmpSubfolder;

        internal Downloader(string subfolder, string tmpSubfolder)
        {
            _subfolder = subfolder;
            _tmpSubfolder = tmpSubfolder;

            MkDir(_subfolder);
            MkDir(_tmpSubfolder);
        }

        private static void MkDir(string subfolder)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, subfolder);
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
        }

        public string GetFilePath(string url)
        {
            return GetFilePath(_subfolder, url);
        }

        private string GetFilePath(string subfolder, string url)
        {
            string rootPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, subfolder));
            string joinedPath = Path.GetFullPath(Path.Combine(rootPath, GetFileHash(url)));
            Check.True(joinedPath.StartsWith(rootPath));
            return joinedPath;
        }

        /// <summary>
        /// Throws UriFormatException for anything that is not an absolute URI; only the last path
        /// segment counts, so two urls ending in the same segment share one cache file.
        /// </summary>
        public static string GetFileHash(string url)
        {
            return new Uri(url).Segments.Last();
        }

        /// <summary>
        /// Receives the id as requested and the cached path, or null when the download failed.
        /// </summary>
        public delegate void Delegate(string url, string path);
        protected abstract Uri MangleUrl(string url);

        protected virtual WebClient CreateWebClient()
        {
            return IoUtils.CreateWebClient();
        }

        public void DownloadFileAsync(string id, Delegate callback)
        {
            // A null callback becomes a no-op so the invocation loop needs no check.
            Delegate actualCallback = callback ?? ((i, p) => { });

            string path = GetFilePath(_subfolder, id);

            FileInfo fileInfo = new FileInfo(path);
            // A non-empty file is a cache hit, and the callback runs synchronously on the caller's
            // thread before return.
            if (fileInfo.Exists && fileInfo.Length > 0)
            {
                Trace("Already downloaded " + id + ", calling delegate.");
                actualCallback(id, path);
                return;
            }

            // A zero-length file never counts as complete; it is deleted and fetched again.
            if (fileInfo.Exists)
            {
                Logging.Exception(new Exception("Deleting orphaned temp file for " + id + "."));
                fileInfo.Delete();
            }

            lock (_lock)
            {
                // Check and insert share one lock so two concurrent requests for the same path
                // start only one download.
                if (_pathToDelegates.ContainsKey(path))
                {
                    _pathToDelegates[path].Add(actualCallback);
                    Trace("Already downloading " + id + ", queueing delegate.");
                    return;
                }

                _pathToDelegates[path] = new List<Delegate>() { actualCallback };
            }

            DoDownloadFileAsync(id, path);
        }

        /// <summary>
        /// Async void, so the caller cannot await it and every outcome reaches it only through the
        /// queued callbacks; after the await, the rest runs on the caller's synchronization context
        /// if it had one.
        /// </summary>
        private async void DoDownloadFileAsync(string url, string path)
        {
            WebClient webClient = CreateWebClient();
            string tmpPath = GetFilePath(_tmpSubfolder, url);
            Exception infoException = null;
            Exception warnException = null;

            await Task.Run(() =>
            {
                Trace("Downloading " + url + " to " + tmpPath + ".");
                try
                {
                    webClient.DownloadFile(MangleUrl(url), tmpPath);
                    Trace("Renaming " + tmpPath + " to " + path + ".");
                    File.Move(tmpPath, path);
                }
                catch (WebException exception)
                {
                    // A WebException counts as an ordinary network failure and is only traced;
                    // other exceptions are logged.
                    infoException = exception;
                }
                catch (NotSupportedException exception)
                {
                    warnException = exception;
                }
                catch (Exception exception)
                {
                    warnException = exception;
                }
                finally
                {
                    webClient.Dispose();
                }
            });

            bool success = true;

            if (infoException != null)
            {
                success = false;
                Trace("Error downloading " + url + ": " + infoException.Message);
            }

            if (warnException != null)
            {
                success = false;
                Logging.Exception(warnException);
            }

            FileInfo fileInfo = new FileInfo(path);
            if (fileInfo.Exists)
            {
                // Success needs both no caught exception and a non-empty final file; otherwise the
                // file is removed so later requests do not take it as cached.
                if (!success || fileInfo.Length == 0)
                {
                    Logging.Exception(new Exception("success: " + success + " length: " + fileInfo.Length));
                    fileInfo.Delete();
                    success = false;
                }
            }

            // Removes a partial temp file left by a failed download; after a successful move there
            // is none.
            FileInfo tmpFileinfo = new FileInfo(tmpPath);
            if (tmpFileinfo.Exists)
            {
                tmpFileinfo.Delete();
            }

            IList<Delegate> delegates;

            // Taking the entry out under the lock means any later request starts a fresh download
            // instead of joining a list already taken.
            lock (_lock)
            {
                delegates = _pathToDelegates[path];
                _pathToDelegates.Remove(path);
            }

            foreach (Delegate callback in delegates)
            {
                Trace("Calling delegate for " + url + ".");
                callback(url, success ? path : null);
            }
        }

        private static void Trace(string message)
        {
        }
    }
}
