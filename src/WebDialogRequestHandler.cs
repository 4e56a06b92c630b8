/*
 * Gives web dialog browsers a request handler that lets every navigation proceed and hands each
 * resource request a new WebDialogResourceRequestHandler.
 */
using CefSharp;
using CefSharp.Handler;

namespace Desktop
{
    class WebDialogRequestHandler : MainRequestHandler
    {
        public WebDialogRequestHandler(MainWindow window) : base(window)
        {
        }

        protected override bool OnBeforeBrowse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request,
            bool userGesture, bool isRedirect)
        {
            return false;
        }

        protected override IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser,
            IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
        {
            // The parent window's Syncer may be null; the resource handler checks for that.
            return new WebDialogResourceRequestHandler(_windowParent.Syncer);
        }
    }
}
