/*
 * Opens some links in a separate popup browser instead of through the normal link handling.
 * ShouldOpenWebDialog accepts a URL only if Host.IsQuipUrl matches and it contains the marker
 * string. OpenWebDialog builds the popup ChromiumWebBrowser on the thread of the existing browser
 * control. The popup gets its own request context and a WebDialogRequestHandler, and is handed
 * back through the out parameter.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;

namespace Desktop
{
    public class WebDialogManager
    {
        public static readonly WebDialogManager Instance = new WebDialogManager();

        /// <summary>
        /// Matched as a plain substring anywhere in the URL, not parsed as a query parameter.
        /// </summary>
        public static string OpenWebDialogQueryParam = "_open_web_dialog_on_windows";

        public bool ShouldOpenWebDialog(string url)
        {
            return Host.IsQuipUrl(url) && url.Contains(OpenWebDialogQueryParam);
        }

        public void OpenWebDialog(MainWindow mainWindow, IWebBrowser browserControl, string targetUrl, IWindowInfo windowInfo, out IWebBrowser newBrowser)
        {
            var browser = (ChromiumWebBrowser) browserControl;
            ChromiumWebBrowser newBrowserRef = null;

            // int.MinValue means no size was requested, so the popup falls back to 600 by 800.
            int width = windowInfo.Width == int.MinValue ? 600 : windowInfo.Width;
            int height = windowInfo.Height == int.MinValue ? 800 : windowInfo.Height;

            // Example: main window at X 100 and 1200 wide with a dialog 600 wide gives left = 100
            // + 600 - 300 = 400.
            int left = mainWindow.Location.X + mainWindow.Width / 2 - width / 2;
            int top = mainWindow.Location.Y + mainWindow.Height / 2 - height / 2;

            RequestContextSettings requestContextSettings = new RequestContextSettings();
            // A separate request context that does not persist session cookies keeps the dialog's
            // cookies apart from the main browser's.
            requestContextSettings.PersistSessionCookies = false;

            // Invoke runs synchronously, so newBrowserRef is assigned before the out parameter is
            // set.
            browser.Invoke((Action) (() => {
                newBrowserRef = new ChromiumWebBrowser(targetUrl, new RequestContext(requestContextSettings)) {
                    RequestHandler = new WebDialogRequestHandler(mainWindow)
                };
                newBrowserRef.SetAsPopup();
                // Any load failure shows a modal error box owned by the original browser's form.
                newBrowserRef.LoadError += (sender, e) =>
                {
                    string message = Localization._("We encountered an unexpected error. There may be a problem with your network connection, or there may be a temporary error with the service.");
                    MessageBox.Show(browser.FindForm(), message, Localization._("Service Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                };

                newBrowserRef.Size = new Size(width, height);
            }));

            newBrowser = newBrowserRef;
        }
    }
}
