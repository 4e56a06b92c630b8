/*
 * Lets CefSharp downloads go ahead while exposing them as events: each notification is first
 * passed to subscribers. The start of a download then continues with a Save As dialog prefilled
 * with either the name given at construction or the browser's suggested name.
 */
using System;
using CefSharp;

namespace Desktop
{
    public class DownloadHandler : IDownloadHandler
    {
        private string _fileName;

        public event EventHandler<DownloadItem> OnBeforeDownloadFired;

        public event EventHandler<DownloadItem> OnDownloadUpdatedFired;

        public DownloadHandler(string fileName)
        {
            _fileName = fileName;
        }

        void IDownloadHandler.OnBeforeDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IBeforeDownloadCallback callback)
        {
            if (this.OnBeforeDownloadFired != null)
            {
                this.OnBeforeDownloadFired(this, downloadItem);
            }

            // Continue runs at most once per download, and the using block disposes the callback
            // afterwards; a null or empty construction name falls back to SuggestedFileName, and
            // showDialog lets the user change the location.
            if (!callback.IsDisposed)
            {
                using (callback)
                {
                    string _fileName = String.IsNullOrEmpty(this._fileName) ? downloadItem.SuggestedFileName : this._fileName;
                    callback.Continue(_fileName, showDialog: true);
                }
            }
        }

        /// <summary>
        /// Only forwards progress; the callback goes unused, so downloads are neither paused nor
        /// cancelled here.
        /// </summary>
        void IDownloadHandler.OnDownloadUpdated(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IDownloadItemCallback callback)
        {
            if (this.OnDownloadUpdatedFired != null)
            {
                this.OnDownloadUpdatedFired(this, downloadItem);
            }
        }

        public bool CanDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, string url, string requestMethod)
        {
            // Allow downloads
            return true;
        }
    }
}
