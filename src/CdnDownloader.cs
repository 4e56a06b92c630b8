/*
 * Singleton downloader for CDN URLs that asserts each URL belongs to the CDN and appends a #noloop
 * fragment before downloading.
 */
using System;
using CefSharp;

namespace Desktop
{
    internal class CdnDownloader : Downloader
    {
        public static CdnDownloader GetInstance()
        {
            return Instance;
        }

        public CdnDownloader() : base("cdn", "cdnTmp") {
        }

        protected override Uri MangleUrl(string url)
        {
            Check.True(Desktop.Host.IsCdnUrl(url));
            return new Uri(url + "#noloop");
        }

        private static readonly CdnDownloader Instance = new CdnDownloader();
    }
}
