/*
 * Restricts a browser that shows a PDF preview. Navigation proceeds only to the given PDF address
 * or to chrome-extension pages, certificate errors are accepted only for local development hosts,
 * and requests to open links in new tabs or windows are cancelled.
 */
using System;
using System.Threading.Tasks;
using CefSharp;
using Desktop;

namespace Desktop.WebViewHandlers
{
    class PdfPreviewRequestHandler : CefSharp.Handler.RequestHandler
    {
        public PdfPreviewRequestHandler(string pdfUri)
        {
            _pdfUri = pdfUri;
        }

        
        protected override bool OnBeforeBrowse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, 
            bool userGesture, bool isRedirect)
        {
            if (request.Url.StartsWith("chrome-extension://"))
            {
                // Always load this URL, we're protected by Chrome's access restriction mechanism.
                return false;
            }

	          // Returning true cancels the navigation, so with no PDF address every navigation
	          // that is not to an extension page is blocked.
	          return _pdfUri == null || !string.Equals(request.Url, _pdfUri);
        }

        protected override bool OnCertificateError(IWebBrowser browserControl,
            IBrowser browser, CefErrorCode errorCode,
            string requestUrl, ISslInfo sslInfo, IRequestCallback callback)
        {
            // Returning true tells CEF the callback will be answered later; the pool task then
            // continues the request only for local URLs.
            Task.Run(() =>
            {
                if (callback.IsDisposed)
                {
                    return;
                }

                using (callback)
                {
                    if (Host.IsLocalUrl(requestUrl))
                    {
                        callback.Continue(true);
                        return;
                    }

                    callback.Continue(false);
                }
            });

            return true;
        }

        protected override bool OnOpenUrlFromTab(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl, WindowOpenDisposition targetDisposition, bool userGesture)
        {
            return true;
        }
        
        
        private string _pdfUri;
    }
}
