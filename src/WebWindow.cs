using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using Desktop.Properties;
using MahApps.Metro.Controls;
using CefSharp;
using CefSharp.WinForms;
using Screen = System.Windows.Forms.Screen;

namespace Desktop {
    // A web page window managed by the application.
    public class WebWindow : CustomForm {
        protected readonly Dictionary<System.Windows.Forms.Keys, KeyboardShortcutHandler> _keyboardShortcuts = new Dictionary<System.Windows.Forms.Keys, KeyboardShortcutHandler>();
        /// <summary>
        /// Static, so the 500 ms shortcut throttle is shared by all windows.
        /// </summary>
        protected static DateTime _lastKeyboardShortcut = DateTime.Now;

        protected delegate void KeyboardShortcutHandler();

        protected override System.Windows.Forms.ContextMenu CreateMenu(Menus menu) {
            var contextMenu = new System.Windows.Forms.ContextMenu();
            // We're not currently adding any menus to this kind of window - yet.
            return contextMenu;
        }

        protected void CloseWindowCommandHandler() {
            // Close is marshalled onto the form's thread because the handler may be called from
            // another thread.
            Invoke(new System.Windows.Forms.MethodInvoker(() => Close()));
        }
        
        /// <summary>
        /// The action runs later on the dispatcher and is dropped if the window has started
        /// disposing by then.
        /// </summary>
        protected void InvokeAsyncIfActive(Action action)
        {
            ApplicationController.Instance.Dispatcher.InvokeAsync(() =>
            {
                if (Disposing || IsDisposed)
                {
                    Logging.Info("Dropping action, window is being disposed.");
                    return;
                }

                action();
            });

        }

        protected string GetDefaultWindowTitle() {
            return Build.IsDevBuild() ? "Quip - Dev" : "Quip";
        }

        // Shows a loading spinner to let the user know something is going on (don't want a blank screen).
        protected void SetupLoading(ElementHost loading) {
            loading.BackColor = Color.White;

            var progressRing = new ProgressRing() {
                Width = 64,
                Height = 64,
                IsActive = true,
            };

            var container = new DockPanel();
            container.Children.Add(progressRing);

            loading.Child = container;
        }

        protected void SetupIcon() {
            if (Build.IsDevBuild()) {
                Icon = Resources.DevIcon;
            }
        }

        protected void OnWebViewInitialized(ChromiumWebBrowser browser) {
            // Resizing the CefSharp control causes the layout to be recalculated as well.
            // This fixes occassional weird layout issues, particularly the browser thinking
            // the viewport size is too small.
            var width = browser.Width;
            browser.Width = width - 1;
            browser.Width = width;
        }

        /// <summary>
        /// An offscreen window is first centred. If it is still offscreen, it moves to the origin
        /// and fills that screen's working area.
        /// </summary>
        protected void OnWindowLoad() {
            if (Scaling.IsOffscreen(this)) {
                CenterToScreen();
            
                if (Scaling.IsOffscreen(this)) {
                    Location = new System.Drawing.Point(0, 0);
                    
                    var work = Screen.GetWorkingArea(Location);
                    Size = new System.Drawing.Size(work.Width, work.Height);
                }
            }
        }

        protected bool InvokeKeyHandler(CefEventFlags modifiers, int windowsKeyCode) {
            // Any shortcut within 500 ms of the last handled one is ignored. The timestamp is
            // updated only when a shortcut matches.
            if (DateTime.Now.Subtract(_lastKeyboardShortcut).TotalMilliseconds < 500) {
                return false;
            }
            // Only Ctrl on its own matches. Ctrl+Shift or Ctrl+Alt combinations fall through and
            // return false.
            if (modifiers == CefEventFlags.ControlDown) {
                // For example Ctrl+W is looked up as Keys.Control | Keys.W.
                if (_keyboardShortcuts.TryGetValue(System.Windows.Forms.Keys.Control | (System.Windows.Forms.Keys)windowsKeyCode, out KeyboardShortcutHandler commandHandler)) {
                    _lastKeyboardShortcut = DateTime.Now;
                    // Returns true once the handler is queued; the handler itself runs later on
                    // the form's thread.
                    this.BeginInvoke(new System.Windows.Forms.MethodInvoker(() => { commandHandler(); }));
                    return true;
                }
            }
            return false;
        }

        // WebViewClient calls this to go back/forward in history when using alt + arrows.
        // We don't want that on Windows, so we disable the default behavior by overriding it here.
        protected override void GoBack() { }
        protected override void GoForward() { }
    }
}
