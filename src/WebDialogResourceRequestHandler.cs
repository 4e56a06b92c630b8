using System;
using System.Collections.Specialized;
using CefSharp;
using CefSharp.Handler;

namespace Desktop
{
    /// <summary>
    /// A version of ResourceRequestHandler that appends the
    /// authorization and device headers to proxied requests and
    /// sets a short-lived session cookie for Quip requests.
    /// </summary>
    class WebDialogResourceRequestHandler : ResourceRequestHandler
    {
        private readonly Syncer _syncer;

        public WebDialogResourceRequestHandler(Syncer syncer)
        {
            _syncer = syncer;
        }

        private void AddAuthorizationAndDeviceHeaders(IRequest request)
        {
            NameValueCollection headers = request.Headers;
            // With no syncer, only the device version header is added.
            if (_syncer != null)
            {
                headers.Set("Authorization", string.Format("Bearer {0}", _syncer.User.AuthToken));
            }
            headers.Set("X-Quip-Device-Version", DeviceVersion.Instance().GetDeviceVersion());
            // Assigned back because edits to the fetched collection are not applied to the request
            // on their own.
            request.Headers = headers;
        }

        protected override CefReturnValue OnBeforeResourceLoad(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request,
            IRequestCallback callback)
        {
            // Proxied URLs get headers. Other service URLs get a session cookie instead when there
            // is a syncer. Any other URL is left unchanged.
            if (ProxyUrls.ShouldProxy(request.Url))
            {
                AddAuthorizationAndDeviceHeaders(request);
                return CefReturnValue.Continue;
            }
            else if (_syncer != null && Host.IsQuipUrl(request.Url))
            {
                // The cookie is scoped to the request's host and expires 60 seconds after this
                // request. Each later service request sets it again.
                var cookieManager = browserControl.GetCookieManager();
                cookieManager.SetCookie(request.Url, new CefSharp.Cookie
                {
                    Name = "_api_session",
                    Value = _syncer.User.AuthToken,
                    Expires = DateTime.UtcNow.AddSeconds(60),
                    Secure = true,
                    Domain = new UriBuilder(request.Url).Host
                });
            }

            return CefReturnValue.Continue;
        }
    }
}
