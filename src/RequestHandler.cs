/*
 * Routes the requests and navigations of an embedded CefSharp browser for the desktop app.
 * OnBeforeResourceLoad first stamps User-Agent and Accept-Language on each request, then tests the
 * URL in a fixed order: API blob and proxied URLs get auth headers, CDN and file URLs pass
 * unchanged, web-app GETs are rewritten to the desktop login page, open-in-browser links go to the
 * system browser, and illegal and login-complete URLs are cancelled. For those last two, the work
 * is posted to the application dispatcher, which calls LoginDelegate. OnBeforeBrowse blocks
 * unlisted navigations while EnforceBrowseAllowlist is set, and certificate errors are accepted
 * only for local URLs.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Web;
using CefSharp;
using CefSharp.Handler;
using Newtonsoft.Json.Linq;
using Desktop.WebViewHandlers;
using Desktop.Handlers;

namespace Desktop
{
	class RequestHandler: DefaultRequestHandler
	{
		/// <summary>
		/// Called on the dispatcher thread with null to send the user back to the login window, or
		/// with the account from Accounts.AddAccount; while it is null, login results are dropped.
		/// </summary>
		public LoginDelegate LoginDelegate;
		/// <summary>
		/// When false, OnBeforeBrowse lets every navigation through; when true, only the cases it
		/// lists.
		/// </summary>
		public bool EnforceBrowseAllowlist;
		protected readonly MainWindow _windowParent;

		public RequestHandler(MainWindow mainWindow)
		{
			_windowParent = mainWindow;
		}

		/// <summary>
		/// Appends the tiny user agent to whatever User-Agent the request already carries and
		/// replaces Accept-Language outright, then assigns the edited collection back.
		/// </summary>
		private void UpdateHeaders(IRequest request)
		{
			var headers = request.Headers;
			headers["User-Agent"] = $"{headers["User-Agent"]} {Build.GetTinyUserAgent()}";
			headers["Accept-Language"] = Build.GetLocale();
			request.Headers = headers;
		}

		/// <summary>
		/// Returning true tells CEF the error is handled through the callback; the decision runs on
		/// a worker task, which skips a callback already disposed and disposes it after Continue.
		/// </summary>
		public override bool OnCertificateError(IWebBrowser browserControl, IBrowser browser, CefErrorCode errorCode, string requestUrl, ISslInfo sslInfo, IRequestCallback callback)
		{
			// NOTE: We're currently redirecting the production host to localhost:port to serve the code locally.
			// This shouldn't affect localhost-based sites.
			Task.Run(() =>
			{
				if (callback.IsDisposed)
					return;
				using (callback)
				{
					if (Host.IsLocalUrl(requestUrl))
					{
						callback.Continue(/*allow*/true);
						return;
					}
					callback.Continue(/*allow*/false);
				}
			});
			return true;
		}

		public override CefReturnValue OnBeforeResourceLoad(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback)
		{
			// The callback is disposed as soon as the synchronous decision returns, since no
			// branch below keeps it for later.
			using (callback)
				return DoOnBeforeResourceLoad(browserControl, browser, frame, request, callback);
		}

		private CefReturnValue DoOnBeforeResourceLoad(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback)
		{
			Check.NotMainThread();
			UpdateHeaders(request);

			var url = request.Url;

			// These checks run before the host tests below, so API blob and proxied URLs always
			// get the Authorization and device headers.
			if (Host.IsApiBlobUrl(url))
			{
				AddAuthorizationAndDeviceHeaders(request);
				return CefReturnValue.Continue;
			}

			if (ProxyUrls.ShouldProxy(url))
			{
				AddAuthorizationAndDeviceHeaders(request);
				return CefReturnValue.Continue;
			}

			if (url.StartsWith(Host.CdnBaseUrl) || url.StartsWith("file:///"))
			{
				return CefReturnValue.Continue;
			}

			// For example, a GET to the web base root, or to /account/login without
			// desktop_user_id in the query, is rewritten to the desktop-login page and still
			// loads.
			if (IsWebAppUrl(request.Method, url))
			{
				request.Url = $"{Host.WebBaseUrl}/account/desktop-login";
				return CefReturnValue.Continue;
			}

			// The link opens in the system browser; if its fragment names a waiting_url on the web
			// host, the embedded view loads that URL instead, otherwise the load is cancelled.
			if (IsBrowserLoginUrl(url))
			{
				Process.Start(url);

				// Hook into the login flow.
				var waitingUrl = ParseWaitingUrl(url);
				if (waitingUrl != null)
				{
					request.Url = waitingUrl;
					return CefReturnValue.Continue;
				}

				return CefReturnValue.Cancel;
			}

			if (Urls.IsIllegalUrl(url))
			{
				// Invoke LoginDelegate with null to kick the user back to the login window.
				ApplicationController.Instance.Dispatcher.InvokeAsync(() =>
				{
					// NOTE: We don't sign out the user here, so a user who got cut off during account creation
					// may end up back at the login window.
					if (LoginDelegate != null)
						LoginDelegate(null);
				});
				return CefReturnValue.Cancel;
			}

			// Any URL that reached here and is not the login-complete URL loads unchanged.
			if (!Urls.IsLoginCompleteUrl(url))
				return CefReturnValue.Continue;

			var uri = new Uri(url);
			var queryNvc = HttpUtility.ParseQueryString(uri.Query);

			// The URL contains the necessary information to log in.
			var userId = queryNvc["user_id"];
			var oauthToken = queryNvc["oauth_token"];
			var desktopFolderId = queryNvc["desktop_folder_id"];
			var webSocketUrl = queryNvc["websocket_url"];
			var notifyWebSocketUrl = queryNvc["notify_websocket_url"];
			var multiAccountId = queryNvc["multi_account_id"];
			var hostMessage = queryNvc["host"];
			// A missing flag defaults to false, but bool.Parse throws on any present value that is
			// not true or false.
			var employee = bool.Parse(queryNvc["employee"] ?? bool.FalseString);
			var tester = bool.Parse(queryNvc["trusted_tester"] ?? bool.FalseString);
			// Add the account.
			// Since we can set the value to null in this thread, we do the whole thing on the right thread for consistency and simplicity.
			ApplicationController.Instance.Dispatcher.InvokeAsync(() =>
			{
				if (LoginDelegate == null) return;
				// multi_account_id may be absent; any other missing value ends the login with
				// null.
				if (userId == null || oauthToken == null || desktopFolderId == null || webSocketUrl == null || notifyWebSocketUrl == null || hostMessage == null)
				{
					LoginDelegate(null);
					return;
				}

				// If an existing multi-account differs from the incoming one, it is signed out and
				// its database deleted before the host is saved and the new account added, with
				// login windows kept open.
				if (Accounts.Instance.MultiAccountId != null && multiAccountId != Accounts.Instance.MultiAccountId)
				{
					// When logging in to a different Jaltetra multiaccount, sign out of the existing one.
					ApplicationController.Instance.DoSignOut(deleteDatabase: true, closeLoginWindows: false);
				}

				Host.Instance.SaveProto(hostMessage);

				LoginDelegate(Accounts.AddAccount(userId, oauthToken, desktopFolderId, webSocketUrl, notifyWebSocketUrl, employee, tester, multiAccountId));
			});
			// The login-complete page itself is never loaded; the result is delivered only through
			// the dispatcher.
			return CefReturnValue.Cancel;
		}

		/// <summary>
		/// Only GET requests qualify, and the host must equal the web base host or be a subdomain
		/// of it.
		/// </summary>
		private static bool IsWebAppUrl(string method, string url)
		{
			var actualUri  = new Uri(url);
			var expectedUri = new Uri(Host.WebBaseUrl);
			if (method == "GET")
			{
				if (actualUri.Host == expectedUri.Host || actualUri.Host.EndsWith("." + expectedUri.Host))
				{
					if (actualUri.AbsolutePath == "/" || (actualUri.AbsolutePath == "/account/login" && !actualUri.Query.Contains("desktop_user_id=")))
					{
						return true;
					}
				}
			}
			return false;
		}

		private static bool IsBrowserLoginUrl(string url)
		{
			var actualUri  = new Uri(url);
			var expectedUri = new Uri(Host.WebBaseUrl);
			return (actualUri.Host == expectedUri.Host || actualUri.Host.EndsWith("." + expectedUri.Host)) && actualUri.Fragment.Contains("jaltetra-open-in-browser");
		}

		/// <summary>
		/// Returns the value of the first fragment part beginning with waiting_url=, and only if
		/// IsWebHostUrl accepts it; otherwise null.
		/// </summary>
		private static string ParseWaitingUrl(string url)
		{
			var actualUri  = new Uri(url);
			var fragment = actualUri.Fragment;
			var parts = fragment.Split('&');
			foreach (var part in parts)
			{
				if (part.StartsWith("waiting_url="))
				{
					var waitingUrl = part.Substring("waiting_url=".Length);
					return IsWebHostUrl(waitingUrl) ? waitingUrl : null;
				}
			}
			return null;
		}

		/// <summary>
		/// Requires an absolute http or https URL whose host equals the web base host or ends with
		/// a dot plus it.
		/// </summary>
		private static bool IsWebHostUrl(string url)
		{
			Uri uri;
			if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
				return false;
			if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
				return false;
			var expectedUri = new Uri(Host.WebBaseUrl);
			return uri.Host == expectedUri.Host || uri.Host.EndsWith("." + expectedUri.Host);
		}

		/// <summary>
		/// Returning true cancels the navigation and false lets it proceed; devtools URLs always
		/// proceed.
		/// </summary>
		public override bool OnBeforeBrowse(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, bool isRedirect)
		{
			Check.NotMainThread();
			var uri = new Uri(request.Url);
			if (request.Url.StartsWith("chrome-devtools://devtools/"))
			{
				return false;
			}
			if (EnforceBrowseAllowlist)
			{
				// File URLs pass only when they are embedded resources; every other file URL falls
				// through to the block below.
				if (uri.IsFile)
				{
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
					// Download URLs are handed to the main window and the navigation itself is
					// cancelled.
					if (DownloadWindow.ShouldDownloadUrl(request.Url))
					{
						_windowParent.DownloadFileUri(request.Url);
						return true;
					}
					if (uri.Host == "sandbox.example" || uri.Host.EndsWith(".sandbox.example") || request.Url.StartsWith("https://staging-app.example"))
					{
						return false;
					}
					if (request.Url.StartsWith("blob:"))
					{
						return false;
					}
					// ElementFrames are allowed to load any resource in the page.
					if (ResourceHandlerFactory.IsElementFrameRequest(request))
					{
						return false;
					}
					// Requests initiated from within an ElementFrame.
					if (ResourceHandlerFactory.IsInsideElementFrame(frame))
					{
						return false;
					}
					// For logging into some EDU accounts.
					if (Host.IsApiUrl(request.Url) && uri.AbsolutePath == "/-/bitmoji/picker")
					{
						return false;
					}
				}
				// Reached by any allowlisted-mode navigation that matched none of the allowed
				// cases above.
				Logging.Warn($"Blocking navigation to URL: {request.Url}");
				Logging.Warn($"Request host: {uri.Host}");
				return true;
			}
			return false;
		}

		/// <summary>
		/// Authorization is added only while the main window has a syncer; the device version
		/// header is always set.
		/// </summary>
		protected void AddAuthorizationAndDeviceHeaders(IRequest request)
		{
			var headers = request.Headers;
			var syncer = _windowParent.Syncer;
			if (syncer != null)
				headers.Set("Authorization", $"Bearer {syncer.User.AuthToken}");
			headers.Set("X-Jaltetra-Device-Version", DeviceVersion.Instance().GetDeviceVersion());
			request.Headers = headers;

		}

		public override bool OnOpenUrlFromTab(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl, WindowOpenDisposition targetDisposition, bool userGesture)
		{
			// Allow links with target="_blank" or target="child_window", so window.open will work, including Google Contacts links.
			return true;
		}
	}
}
