/*
 * Decides which navigations, certificate errors and tab openings the main reading window's
 * embedded Chromium browser allows. Its behaviour depends on HasLoggedIn. Before login, every
 * navigation passes OnBeforeBrowse and each resource request goes to a MainResourceRequestHandler
 * carrying LoginDelegate. After login, resource requests get default handling and OnBeforeBrowse
 * applies an allow list, logging and cancelling anything the list does not match.
 */
using System;
using System.Threading.Tasks;
using CefSharp;
using CefSharp.Handler;
using Desktop.WebViewHandlers;
using Desktop.Handlers;

namespace Desktop
{
    /// <summary>
    /// An <see cref="IRequestHandler"/> for the main reading window.
    /// </summary>
    internal class MainRequestHandler : CefSharp.Handler.RequestHandler
    {
        /// <summary>
        /// Handed to each MainResourceRequestHandler created while HasLoggedIn is false, and read
        /// only when that handler is built, so it must be set before such requests start.
        /// </summary>
        public LoginDelegate LoginDelegate;

        /// <summary>
        /// Switches between the two modes above; it is read on each navigation and each resource
        /// request, so a change takes effect from the next one.
        /// </summary>
        public bool HasLoggedIn;

        protected readonly MainWindow _windowParent;

        public MainRequestHandler(MainWindow mainWindow)
        {
            _windowParent = mainWindow;
        }

        protected override bool OnCertificateError(IWebBrowser chromiumWebBrowser, IBrowser browser,
                                                   CefErrorCode errorCode, string requestUrl, ISslInfo sslInfo, 
                                                   IRequestCallback callback)
        {
            // Returning true below tells CEF the callback will be answered later; the decision
            // runs on a pool thread and gives up if the callback has already been disposed.
            Task.Run(() =>
            {
                if (callback.IsDisposed)
                    return;

                using (callback)
                {
                    // Only URLs accepted by Host.IsLocalUrl proceed despite the certificate error;
                    // every other URL is refused.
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

        protected override bool OnBeforeBrowse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, 
                                               IRequest request, bool userGesture, bool isRedirect)
        {
            Check.NotMainThread();

            Uri uri;
            // A URL that Uri cannot parse is cancelled before any other test runs, including the
            // developer tools check.
            try
            {
                uri = new Uri(request.Url);
            }
            catch (UriFormatException e)
            {
                Logging.Warn($@"Blocking navigation to malformed URL ({e.Message}): {request.Url}");
                return true;
            }

            // Allow dev tools
            if (Urls.IsDeveloperToolsUrl(request.Url))
            {
                return false;
            }

            if (!HasLoggedIn)
            {
                // Main resource handler will handle blocking URLs.
                return false;
            }

            // A file URL is allowed only when it equals one of the URIs in Urls' embedded resource
            // list; any other file URL falls through to the block at the end.
            if (uri.IsFile)
            {
                // allow local file access only for selected static resource files
                if (Urls.IsEmbeddedResourceUrl(uri))
                {
                    return false;
                }
            }
            else
            {
                if (request.Url.StartsWith("https://checkout.stripe.com"))
                {
                    return false;
                }
                // This test comes before the host checks, so a download URL on an allowed host is
                // still handed to DownloadFileUri and its navigation cancelled.
                if (DownloadWindow.ShouldDownloadUrl(request.Url))
                {
                    _windowParent.DownloadFileUri(request.Url);
                    return true;
                }
                // Matches the host itself or any of its subdomains: "a.jaltetra.codes" passes,
                // while "eviljaltetra.codes" does not, since it lacks the leading dot.
                if (uri.Host == "jaltetra.codes" || uri.Host.EndsWith(".jaltetra.codes") || request.Url.StartsWith("https://desktop-staging.jaltetra.com"))
                {
                    return false;
                }
                // Sometimes chart images have blob as the src initially and the image gets lazy loaded.
                if (request.Url.StartsWith("blob:"))
                {
                    return false;
                }
                // These two checks allow requests that the resource handler factory identifies as
                // element frame requests, or that come from inside such a frame.
                if (ResourceHandlerFactory.IsElementFrameRequest(request))
                {
                    return false;
                }
                if (ResourceHandlerFactory.IsInsideElementFrame(frame))
                {
                    return false;
                }
                // Allow main window to navigate to the Custom Emoji/Bitmoji uploader.
                if (Host.IsApiUrl(request.Url) && uri.AbsolutePath == "/-/bitmoji/picker")
                {
                    return false;
                }
            }

            // Reached by every URL that no branch above allowed; returning true cancels the
            // navigation.
            Logging.Warn("Blocking navigation to URL: " + request.Url);
            Logging.Warn("Request host: " + uri.Host);

            return true;
        }

        protected override IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser,
                                                                             IBrowser browser, IFrame frame,
                                                                             IRequest request, bool isNavigation,
                                                                             bool isDownload, string requestInitiator,
                                                                             ref bool disableDefaultHandling)
        {
            // We determine this in OnBeforeBrowse
            if (HasLoggedIn)
            {
                // Returning null leaves resource loading to CEF's default handling once the user
                // is logged in.
                return null;
            }

            // Before login, a new handler is built for each request.
            return new MainResourceRequestHandler(null, null) { LoginDelegate = LoginDelegate };
        }

        protected override bool OnOpenUrlFromTab(IWebBrowser browserControl, IBrowser browser, IFrame frame,
                                                 string targetUrl, WindowOpenDisposition targetDisposition,
                                                 bool userGesture)
        {
            // Returning true cancels every attempt to open a URL from a tab, whatever its
            // disposition or user gesture.
            return true;
        }
    }
}
