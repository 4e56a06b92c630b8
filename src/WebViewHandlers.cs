/*
 * Supplies CefSharp handler objects for a main window. MenuHandler passes context-menu parameters
 * to a callback and suppresses the built-in menu. LifeSpanHandler sends each popup either to a
 * popup-opening delegate or to the link-opening delegate. RenderProcessMessageHandler records
 * whether the focused DOM node is editable, and DeleteCookieVisitor marks every cookie it visits
 * for deletion.
 */
using System;
using CefSharp;


namespace Desktop {
    class MenuHandler : IContextMenuHandler {
        private readonly Action<IContextMenuParams> _callback;

        public MenuHandler(Action<IContextMenuParams> callback) {
            _callback = callback;
        }

        void IContextMenuHandler.OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser,
            IFrame frame,
            IContextMenuParams parameters, IMenuModel model) {
            // The callback receives only the parameters; the menu model is left unchanged.
            _callback(parameters);
        }

        bool IContextMenuHandler.OnContextMenuCommand(IWebBrowser browserControl, IBrowser browser,
            IFrame frame,
            IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags) {
            // Returning false leaves command handling to CEF.
            return false;
        }

        void IContextMenuHandler.OnContextMenuDismissed(IWebBrowser browserControl, IBrowser browser,
            IFrame frame) {
        }

        bool IContextMenuHandler.RunContextMenu(IWebBrowser browserControl, IBrowser browser,
            IFrame frame,
            IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback) {
            // Returning true tells CEF the menu is handled here, so the default context menu is
            // not shown.
            return true;
        }
    }


    internal class LifeSpanHandler : ILifeSpanHandler {
        public delegate void OpenPopup(MainWindow mainWindow, IWebBrowser browserControl, string targetUrl, IWindowInfo windowInfo, out IWebBrowser newBrowser);
        public delegate bool ShouldOpenPopup(string url);
        private readonly MainWindow _windowParent;

        public LifeSpanHandler(MainWindow mainWindow) {
            _windowParent = mainWindow;
        }

        public NativeBridge.OpenLink OpenLinkDelegate { private get; set; }

        public ShouldOpenPopup ShouldOpenPopupDelegate { private get; set; }

        public OpenPopup OpenPopupDelegate { private get; set; }

        bool ILifeSpanHandler.OnBeforePopup(IWebBrowser browserControl, IBrowser browser, IFrame frame,
            string targetUrl,
            string targetFrameName, WindowOpenDisposition targetDisposition,
            bool userGesture, IPopupFeatures popupFeatures,
            IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess,
            out IWebBrowser newBrowser) {
            // Both delegates must be set and must accept the URL. Returning false then lets CEF
            // create the popup inside the supplied browser. Otherwise the link goes to
            // OpenLinkDelegate, which is called without a null check, and returning true cancels
            // the popup.
            if (ShouldOpenPopupDelegate != null && ShouldOpenPopupDelegate(targetUrl) && OpenPopupDelegate != null) {
                OpenPopupDelegate(_windowParent, browserControl, targetUrl, windowInfo, out newBrowser);
                return false;
            } else {
                OpenLinkDelegate(targetUrl);
                newBrowser = null;
                return true;
            }
        }


        void ILifeSpanHandler.OnAfterCreated(IWebBrowser browserControl, IBrowser browser) {
        }

        bool ILifeSpanHandler.DoClose(IWebBrowser browserControl, IBrowser browser) {
            // Returning false lets the browser close normally.
            return false;
        }

        void ILifeSpanHandler.OnBeforeClose(IWebBrowser browserControl, IBrowser browser) {
        }
    }


    internal class RenderProcessMessageHandler : IRenderProcessMessageHandler {
        private MainWindow _windowParent;

        public RenderProcessMessageHandler(MainWindow mainWindow) {
            _windowParent = mainWindow;
        }

        void IRenderProcessMessageHandler.OnFocusedNodeChanged(IWebBrowser browserControl, IBrowser browser,
            IFrame frame, IDomNode node) {
            // Only the focused node's own attributes are checked, so a node without
            // contenteditable counts as not editable, and so does a null node.
            if (node != null && node.AttributeNames.Contains("contenteditable")) {
                _windowParent.FocusEditableContent = true;
            } else {
                _windowParent.FocusEditableContent = false;
            }
        }

        void IRenderProcessMessageHandler.OnContextCreated(IWebBrowser browserControl, IBrowser browser,
            IFrame frame) {
        }

        void IRenderProcessMessageHandler.OnContextReleased(IWebBrowser browserControl, IBrowser browser,
            IFrame frame) {
        }

        void IRenderProcessMessageHandler.OnUncaughtException(IWebBrowser chromiumWebBrowser, IBrowser browser,
            IFrame frame, JavascriptException exception) {
        }
    }

    internal class DeleteCookieVisitor : ICookieVisitor {
        bool ICookieVisitor.Visit(Cookie cookie, int count, int total, ref bool deleteCookie) {
            // Each visited cookie is marked for deletion, and returning true keeps the visit going
            // through the remaining cookies.
            deleteCookie = true;
            return true;
        }

        void IDisposable.Dispose() {
        }
    }
}
