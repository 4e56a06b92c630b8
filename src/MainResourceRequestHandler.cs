/*
 * Intercepts every resource request of the embedded Chromium browser to add desktop headers, send
 * API and proxied requests with the user's token, redirect web-app entry pages to the desktop
 * login page, hand browser-login links to the system browser, and catch the login-complete
 * redirect. The checks in DoOnBeforeResourceLoad run in a fixed order, and the first match decides
 * whether the request continues, is rewritten or is cancelled. A completed login is parsed on the
 * request thread, then posted to the application dispatcher, where the account is added and the
 * outcome reported through LoginDelegate.
 */
using CefSharp;
using CefSharp.Handler;
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Web;

namespace Desktop
{
    internal class MainResourceRequestHandler : ResourceRequestHandler
    {
        /// <summary>
        /// Set by the owner to receive the new User, or null after an illegal URL or an incomplete
        /// login; it is invoked on the dispatcher thread.
        /// </summary>
        public LoginDelegate LoginDelegate;

        private readonly IResourceHandler _resourceHandler;
        private readonly Syncer _syncer;

        public MainResourceRequestHandler(Syncer syncer, IResourceHandler resourceHandler)
        {
            _syncer = syncer;
            _resourceHandler = resourceHandler;
        }

        protected override IResourceHandler GetResourceHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request)
        {
            // The same handler is returned for every request.
            return _resourceHandler;
        }

        protected override CefReturnValue OnBeforeResourceLoad(
            IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback)
        {
            // The using block disposes the callback on return, since every branch answers
            // synchronously with Continue or Cancel.
            using (callback)
            {
                return DoOnBeforeResourceLoad(browserControl, browser, frame, request, callback);
            }
        }

        private CefReturnValue DoOnBeforeResourceLoad(
            IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback)
        {
            // CefSharp calls this off the UI thread, so anything touching UI or account state is
            // sent to the dispatcher.
            Check.NotMainThread();

            // Header changes apply to every service URL before any branch below decides its fate.
            if (Host.IsQuipUrl(request.Url))
            {
                UpdateHeaders(request);
            }

            if (Urls.IsDeveloperToolsUrl(request.Url))
            {
                return CefReturnValue.Continue;
            }
            else if (Host.IsApiBlobUrl(request.Url))
            {
                AddAuthorizationAndDeviceHeaders(request);
                return CefReturnValue.Continue;
            }
            else if (ProxyUrls.ShouldProxy(request.Url))
            {
                AddAuthorizationAndDeviceHeaders(request);
                return CefReturnValue.Continue;
            }
            else if (request.Url.StartsWith(Host.CdnBaseUrl) || request.Url.StartsWith(@"file:///"))
            {
                // CDN and local file resources load unchanged and without a token.
                return CefReturnValue.Continue;
            }
            else if (IsWebAppUrl(request.Method, request.Url))
            {
                // Bounce you over to our login page!
                request.Url = string.Format("{0}/account/desktop-login", Host.WebBaseUrl);
                return CefReturnValue.Continue;
            }
            else if (IsBrowserLoginUrl(request.Url))
            {
                // Hands the login URL to the system's default handler; the embedded browser may
                // still go on to the waiting page.
                Process.Start(request.Url);

                var waitingUrl = ParseWaitingUrl(request.Url);
                if (waitingUrl != null && Host.IsQuipUrl(waitingUrl))
                {
                    // Show the waiting page in the embedded browser while the login continues externally.
                    request.Url = waitingUrl;
                    return CefReturnValue.Continue;
                }
                // Without a waiting_url on the service's host the in-app navigation is dropped.
                return CefReturnValue.Cancel;
            }
            else if (Urls.IsIllegalUrl(request.Url))
            {
                // Dispatched asynchronously, so the request is cancelled before the delegate
                // learns of the failure.
                ApplicationController.Instance.Dispatcher.InvokeAsync(() =>
                {
                    LoginDelegate?.Invoke(null);
                });
                return CefReturnValue.Cancel;
            }
            else if (!Urls.IsLoginCompleteUrl(request.Url))
            {
                // Any other URL that is not the login-complete page loads normally; only that page
                // reaches the parsing below.
                return CefReturnValue.Continue;
            }

            var uri = new Uri(request.Url);
            var queryString = HttpUtility.ParseQueryString(uri.Query);
            var userId = queryString["user_id"];
            var oauthToken = queryString["oauth_token"];
            var desktopFolderId = queryString["desktop_folder_id"];
            var webSocketUrl = queryString["websocket_url"];
            var notifyWebSocketUrl = queryString["notify_websocket_url"];
            var multiAccountId = queryString["multi_account_id"];
            var hostMessage = queryString["host"];
            // Absent flags count as false; present ones go through bool.Parse, which accepts only
            // the words true or false.
            var employee = bool.Parse(queryString["employee"] ?? bool.FalseString);
            var tester = bool.Parse(queryString["trusted_tester"] ?? bool.FalseString);
            ApplicationController.Instance.Dispatcher.InvokeAsync(() => {
                if (LoginDelegate != null)
                {
                    // The multi-account id is optional; every other field must be present,
                    // otherwise the login is reported as failed with null.
                    if (userId != null && oauthToken != null && desktopFolderId != null && webSocketUrl != null && notifyWebSocketUrl != null && hostMessage != null)
                    {
                        // Example: a saved id A and an incoming id B sign out the old account
                        // first; a saved null never triggers sign-out.
                        if (Accounts.Instance.MultiAccountId != null && multiAccountId != Accounts.Instance.MultiAccountId)
                        {
                            // User logged into a different team, signout the old account
                            ApplicationController.Instance.DoSignOut(true, false);
                        }

                        // The host description is saved before AddAccount persists the user and
                        // starts logging.
                        Host.Instance.SaveProto(hostMessage);
                        LoginDelegate(Accounts.AddAccount(userId, oauthToken, desktopFolderId, webSocketUrl, notifyWebSocketUrl, employee, tester, multiAccountId));
                    }
                    else
                    {
                        LoginDelegate(null);
                    }
                }
            });
            // Cancelled so the login-complete URL itself never loads in the browser.
            return CefReturnValue.Cancel;
        }

        // Add our own user agent to any existing ones, so that our server code can easily differentiate
        // whether or not we're a desktop client.
        private void UpdateHeaders(IRequest request)
        {
            var headers = request.Headers;
            // Example: a browser agent X becomes X followed by a space and the tiny desktop agent;
            // Accept-Language is replaced rather than appended to.
            headers["User-Agent"] = string.Format("{0} {1}", headers["User-Agent"], Build.GetTinyUserAgent());
            headers["Accept-Language"] = Build.GetLocale();
            // The changed collection is assigned back so the request carries it.
            request.Headers = headers;
        }

        private void AddAuthorizationAndDeviceHeaders(IRequest request)
        {
            var headers = request.Headers;
            // Without a Syncer only the device version header is added.
            if (_syncer != null)
            {
                headers.Set("Authorization", string.Format("Bearer {0}", _syncer.User.AuthToken));
            }
            headers.Set("X-Quip-Device-Version", DeviceVersion.Instance().GetDeviceVersion());
            request.Headers = headers;
        }

        private static bool IsWebAppUrl(string method, string url)
        {
            var requestUri = new Uri(url);
            var hostUri = new Uri(Host.WebBaseUrl);

            // Matches only GET requests to the web host itself or to any subdomain of it.
            if (method == "GET" && (requestUri.Host == hostUri.Host || requestUri.Host.EndsWith("." + hostUri.Host)))
            {
                // Example: GET on the root path matches; /account/login matches only when its
                // query does not carry desktop_user_id=.
                return requestUri.AbsolutePath == "/" ||
                    (requestUri.AbsolutePath == "/account/login" && !requestUri.Query.Contains("desktop_user_id="));
            }
            return false;
        }

        private static bool IsBrowserLoginUrl(string url)
        {
            var requestUri = new Uri(url);
            var hostUri = new Uri(Host.WebBaseUrl);

            return (requestUri.Host == hostUri.Host || requestUri.Host.EndsWith("." + hostUri.Host))
                && requestUri.Fragment.Contains("quip-open-in-browser");
            // Browser login URL of form "/account/login#quip-open-in-browser".
        }

        private static string ParseWaitingUrl(string url)
        {
            var requestUri = new Uri(url);

            var fragment = requestUri.Fragment;
            // The fragment keeps its leading #, so the first piece cannot match; for
            // #quip-open-in-browser&waiting_url=X the second piece yields X, returned without URL
            // decoding.
            var parts = fragment.Split('&');
            foreach (var part in parts)
            {
                if (part.StartsWith("waiting_url="))
                {
                    return part.Substring("waiting_url=".Length);
                }
            }
            return null;
        }
    }
}
