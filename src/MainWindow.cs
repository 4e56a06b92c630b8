/*
 * Hosts a Chromium browser in a WinForms window and ties it to a per-user Syncer through a native
 * bridge object that page script can call. With no Syncer the browser shows the desktop login
 * page. After construction with a Syncer, or after Login, LoadContent either runs an initial
 * download or creates a bridge instance, wires its delegates back to this window and loads
 * Host.ReactAppUrl. Scripts sent to the page are queued until NativeBridgeInitialized has run
 * app.desktop.main, then flushed in order. State reported by the page (foreground object, editor
 * document, undo/redo) and the zoom level read back from the browser decide which items CreateMenu
 * enables, and most menu items and shortcuts forward to JavaScript keyboard shortcuts through the
 * bridge.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Threading;
using CefSharp;
using CefSharp.WinForms;
using Desktop.Handlers;
using Desktop.Properties;
using Desktop.WebViewHandlers;
using static Desktop.Win32;

namespace Desktop
{
    /// <summary>
    /// Also acts as the browser's CEF keyboard handler, so OnPreKeyEvent can claim key events
    /// before the page handles them.
    /// </summary>
    public class MainWindow : WebWindow, IKeyboardHandler
    {
        /// <summary>
        /// Null before sign-in and set back to null in FormClosing. LoadContent, CreateNewWindow,
        /// the import/export/print paths and LoadUrl all branch on it being null.
        /// </summary>
        public Syncer              Syncer { get; private set; }

        private string _foregroundObjectId;
        /// <summary>
        /// Set only by SetForegroundObject from page callbacks. Every assignment calls
        /// RefreshSystemMenu, even when the id is unchanged. CreateMenu reads it to enable Find,
        /// and CreateNewWindowWithActiveFolder reads it to pick a folder.
        /// </summary>
        public string ForegroundObjectId
        {
            get => _foregroundObjectId;
            private set
            {
                _foregroundObjectId = value;
                RefreshSystemMenu();
            }
        }

        /// <summary>
        /// Starts empty and is replaced by the list the bridge passes to SetOpenMoleObjectIds.
        /// </summary>
        public List<String> OpenMoleObjectIds { get; private set; }

        private string _editorDocumentId;
        /// <summary>
        /// Non-null while the page reports an editor document. CreateMenu uses it to enable Print,
        /// Undo, Redo and Toggle Conversation. Each assignment triggers RefreshSystemMenu.
        /// </summary>
        private string EditorDocumentId
        {
            get => _editorDocumentId;
            set
            {
                _editorDocumentId = value;
                RefreshSystemMenu();
            }
        }

        private bool _canUndo;
        /// <summary>
        /// Set by LocalHistoryStateChange. Undo is enabled only when this is true and
        /// EditorDocumentId is non-null.
        /// </summary>
        private bool CanUndo
        {
            get => _canUndo;
            set
            {
                _canUndo = value;
                RefreshSystemMenu();
            }
        }

        private bool _canRedo;
        /// <summary>
        /// Set together with CanUndo. Redo has the same EditorDocumentId requirement.
        /// </summary>
        private bool CanRedo
        {
            get => _canRedo;
            set
            {
                _canRedo = value;
                RefreshSystemMenu();
            }
        }

        private int _webViewZoomLevel;
        /// <summary>
        /// Holds the zoom level read back by RefreshZoomLevel. CreateMenu compares it with MaxZoom,
        /// MinZoom and 0 to enable the three zoom items.
        /// </summary>
        private int WebViewZoomLevel
        {
            get => _webViewZoomLevel;
            set
            {
                _webViewZoomLevel = value;
                RefreshSystemMenu();
            }
        }

        /// <summary>
        /// Null whenever there is no Syncer. The constructor still passes it to the user_id crash
        /// key in that case.
        /// </summary>
        public string UserId => Syncer?.User.UserId;
        public bool FocusEditableContent { get; set; }

        /// <summary>
        /// Carries the form and the state it had before the change. The new state is the form's
        /// current WindowState.
        /// </summary>
        public class WindowStateChangedEventArgs : EventArgs
        {
            public Form Form { get; set; }
            public FormWindowState PreviousState { get; set; }
        }
        /// <summary>
        /// Raised by MainWindow_Resize only on real state transitions, not on every resize.
        /// </summary>
        public event EventHandler<WindowStateChangedEventArgs> WindowStateChanged;

        private IContainer components;
        private Panel panel;
        private System.Windows.Forms.Integration.ElementHost loading;
        /// <summary>
        /// The only browser for this window. It is created in the constructor and disposed by
        /// FormClosing or Dispose, whichever runs first; Dispose checks IsDisposed for that reason.
        /// </summary>
        private readonly ChromiumWebBrowser _webView;
        /// <summary>
        /// The zoom commands clamp into MinZoom..MaxZoom and step by 1, so at most four steps
        /// either side of the default level 0 are reachable.
        /// </summary>
        private const int MaxZoom = 4;
        private const int MinZoom = -4;
        /// <summary>
        /// Holds scripts that ExecuteScriptAsync could not run yet, already wrapped in
        /// executeClosure. NativeBridgeInitialized flushes them in insertion order, and LoadContent
        /// discards them.
        /// </summary>
        private readonly List<string> _jsOperationQueue = new List<string>();
        /// <summary>
        /// True only between a successful app.desktop.main call in NativeBridgeInitialized and the
        /// next ShutDownBridge. Both script paths check it before running anything.
        /// </summary>
        private bool _jsExecutionReady = false;

        /// <summary>
        /// Initial target sent to InitOptions when the bridge initializes.
        /// updateObjectIdAndSecretPath may replace it before sign-in.
        /// </summary>
        private string _objectId;
        private string _secretPath;
        /// <summary>
        /// Read in NativeBridgeInitialized and passed to InitOptions. They are never reset, so a
        /// bridge created by a later LoadContent gets the same values.
        /// </summary>
        private readonly bool _openSignalsOnLoad;
        private readonly bool _openMoleOnLoad;
        private readonly bool _openCopyTemplateDialogOnLoad;
        /// <summary>
        /// Passed to InitOptions with the flags above.
        /// </summary>
        private string _openThreadSource;

        /// <summary>
        /// A single wrapper registered with the JavaScript object repository in the constructor.
        /// LoadContent swaps its Instance, so a new bridge takes effect without registering again.
        /// A null Instance means no bridge is live.
        /// </summary>
        private readonly NativeBridgeWrapper _bridge= new NativeBridgeWrapper();

        /// <summary>
        /// Makes the FrameLoadEnd handler keep the loading overlay visible after a failed load. It
        /// is cleared again on Retry.
        /// </summary>
        private bool _loadError = false;

        /// <summary>
        /// Optional prefill values that LoadContent adds as query parameters to the login URL when
        /// there is no Syncer.
        /// </summary>
        private string _email;
        private string _companyId;

        /// <summary>
        /// The title reported by the page, used by UpdateText. Other windows' Window menus also
        /// read it to label this window.
        /// </summary>
        private string _windowTitle;
        /// <summary>
        /// The company name fetched in SetWindowSubtitle. It is shown only when more than one
        /// account exists.
        /// </summary>
        private string _windowSubtitle;

        /// <summary>
        /// Starts at FormWindowState.Normal, the enum default. So the first maximize raises
        /// WindowStateChanged with PreviousState Normal.
        /// </summary>
        private FormWindowState _previousWindowState;

        /// <summary>
        /// Static, so the saved dictionary words are pushed into the spell checker by the first
        /// window that initializes, once per process.
        /// </summary>
        private static bool _dictionaryUpdated;
        /// <summary>
        /// When set, ExecuteScriptBlocking appends a 10 000 ms busy loop to every blocking script
        /// before it runs.
        /// </summary>
        public bool SlowBlocking = false;

        /// <summary>
        /// Stores the navigation arguments before InitializeComponent. It attaches every browser
        /// handler, including IsBrowserInitializedChanged, before the browser is placed in the
        /// panel, so the initialization event that triggers the first LoadContent is already
        /// subscribed.
        /// </summary>
        public MainWindow(Syncer syncer, string objectId = null, string secretPath = null, bool openSignalsOnLoad = false, bool openMoleOnLoad = false, bool openCopyTemplateDialogOnLoad = false, string openThreadSource = null)
        {
            Syncer = syncer;
            if (Syncer != null)
            {
                // Menus are enabled here only when a Syncer was supplied. Login enables them after
                // a successful sign-in.
                EnableMenuButtons();
            }

            _objectId = objectId;
            _secretPath = secretPath;
            _openSignalsOnLoad = openSignalsOnLoad;
            _openMoleOnLoad = openMoleOnLoad;
            _openCopyTemplateDialogOnLoad = openCopyTemplateDialogOnLoad;
            _openThreadSource = openThreadSource;

            InitializeComponent();
            // The form gets key events before its focused child control.
            KeyPreview = true;

            OpenMoleObjectIds = new List<string>();

            // ProcessCmdKey matches keyData exactly, so each key names a whole key-plus-modifier
            // combination. Ctrl+N and Ctrl+T both open a new window, while Ctrl+Shift+N matches no
            // entry.
            _keyboardShortcuts[Keys.N | Keys.Control] = CreateNewWindowCommandHandler;
            _keyboardShortcuts[Keys.T | Keys.Control] = CreateNewWindowCommandHandler;
            _keyboardShortcuts[Keys.W | Keys.Control] = CloseWindowCommandHandler;
            _keyboardShortcuts[Keys.L | Keys.Control] = ShowDevToolsCommandHandler;
            _keyboardShortcuts[Keys.D6 | Keys.Control] = SendDiagnosticReportCommandHandler;
            _keyboardShortcuts[Keys.D9 | Keys.Control] = ToggleShowConsoleCommandHandler;
            _keyboardShortcuts[Keys.F1 | Keys.Control] = () => HelpMenu_ViewHelpClick(null, null);
            _keyboardShortcuts[Keys.F5 | Keys.Control] = HardReloadCommandHandler;
            _keyboardShortcuts[Keys.D0 | Keys.Control] = ZoomResetCommandHandler;
            _keyboardShortcuts[Keys.Oemplus | Keys.Control] = ZoomInCommandHandler;
            _keyboardShortcuts[Keys.OemMinus | Keys.Control] = ZoomOutCommandHandler;

            _webView = new ChromiumWebBrowser { };
            _webView.LoadError += OnLoadError;
            // After any frame finishes loading, the overlay stays visible only while _loadError is
            // set, so a successful load hides it.
            _webView.FrameLoadEnd += (sender, args) =>
                InvokeAsyncIfActive(() => loading.Visible = _loadError);

            // HasLoggedIn mirrors whether a Syncer was supplied. Login swaps in a new handler with
            // HasLoggedIn true.
            _webView.RequestHandler = new MainRequestHandler(this) { LoginDelegate = Login, HasLoggedIn = Syncer != null };
            // Popups are routed through WebDialogManager, and ordinary link opens go to OpenLink.
            _webView.LifeSpanHandler = new LifeSpanHandler(this)
            {
                OpenLinkDelegate = OpenLink,
                ShouldOpenPopupDelegate = WebDialogManager.Instance.ShouldOpenWebDialog,
                OpenPopupDelegate = WebDialogManager.Instance.OpenWebDialog
            };
            // Browser initialization starts the first content load; see WebViewInitialized.
            _webView.IsBrowserInitializedChanged += WebViewInitialized;
            _webView.MenuHandler = new MenuHandler(ShowContextMenu);
            _webView.RenderProcessMessageHandler = new RenderProcessMessageHandler(this);
            _webView.DisplayHandler = new DisplayHandler();

            // Sometimes the keyboard event doesn't get through, but we can intercept it at the CEF layer
            // Used in Quip Desktop for: Done in chat, send in chat
            _webView.KeyboardHandler = this;

            _webView.Dock = DockStyle.Fill;
            // Legacy binding exposes registered objects to page script without an explicit bind
            // call from the page. The third Register argument, true, registers the bridge wrapper
            // for asynchronous calls.
            _webView.JavascriptObjectRepository.Settings.LegacyBindingEnabled = true;
            _webView.JavascriptObjectRepository.Register("desktopNativeBridge", _bridge, true, BindingOptions.DefaultBinder);

            // The object_id key is set later, in SetForegroundObject, each time the page reports a
            // foreground object.
            Cef.SetCrashKeyValue("os_version", Environment.OSVersion.Version.ToString());
            Cef.SetCrashKeyValue("user_id", UserId);
            Cef.SetCrashKeyValue("version", Build.GetVersion());

            panel.BackColor = System.Drawing.Color.White;
            panel.Controls.Add(_webView);
            SetupLoading(loading);
            SetupIcon();

            // Window-state transitions are detected from Resize, because WinForms raises no
            // separate state-change event.
            Resize += MainWindow_Resize;
        }

        /// <summary>
        /// Compares with the last recorded state so plain resizes are ignored. The field is updated
        /// before the event is raised, so a handler that changes the size again sees no pending
        /// transition. Example: Normal to Maximized raises args with PreviousState Normal, then the
        /// field holds Maximized.
        /// </summary>
        private void MainWindow_Resize(object sender, EventArgs e)
        {
            if (_previousWindowState != WindowState)
            {
                var args = new WindowStateChangedEventArgs
                {
                    Form = this,
                    PreviousState = _previousWindowState,
                };
                _previousWindowState = WindowState;
                WindowStateChanged?.Invoke(this, args);
            }
        }

        /// <summary>
        /// Stored for the next LoadContent without a Syncer. The values are not cleared after use.
        /// </summary>
        public void SetLoginParams(string email, string companyId)
        {
            _email = email;
            _companyId = companyId;
        }

        /// <summary>
        /// Hands the work to InvokeAsyncIfActive, because CefSharp may raise this event off the UI
        /// thread. The dictionary is filled before content loads, and LoadContent(true) marks this
        /// as a first load, so no extra reload is scheduled.
        /// </summary>
        private void WebViewInitialized(object sender, System.EventArgs e)
        {
            InvokeAsyncIfActive(() =>
            {
                UpdateDictionary();
                OnWebViewInitialized(_webView);
                LoadContent(true);
            });
        }

        /// <summary>
        /// Requires the main thread. The null check runs before the once-only guard, so
        /// AddWordToDictionary can always append to DictionaryWords, even in windows that skip the
        /// replay.
        /// </summary>
        private void UpdateDictionary()
        {
            Check.MainThread();
            if (Settings.Default.DictionaryWords == null)
            {
                Settings.Default.DictionaryWords = new List<string>();
                Settings.Default.Save();
            }

            if (_dictionaryUpdated)
                return;

            _dictionaryUpdated = true;

            foreach (var word in Settings.Default.DictionaryWords)
            {
                _webView.AddWordToDictionary(word);
            }
        }

        /// <summary>
        /// Adds the word to the live spell checker and saves it at once, so UpdateDictionary
        /// replays it in later processes.
        /// </summary>
        private void AddWordToDictionary(string word)
        {
            Check.MainThread();
            _webView.AddWordToDictionary(word);
            Settings.Default.DictionaryWords.Add(word);
            Settings.Default.Save();
        }

        /// <summary>
        /// Calls ShutDown first, then clears the delegates this window attached, so the old
        /// instance keeps no callbacks into this window. Resetting _jsExecutionReady makes scripts
        /// sent before the next bridge is ready queue up (async) or be skipped (blocking).
        /// </summary>
        private void ShutDownBridge()
        {
            Check.MainThread();
            if (_bridge.Instance != null)
            {
                Logging.Info("Shutting down native bridge");
                _bridge.Instance.ShutDown();
                _bridge.Instance.InitializeDelegate = null;
                _bridge.Instance.ToJsMessageDelegate = null;
                _bridge.Instance.WebSocketMessageDelegate = null;
                _bridge.Instance.SignOutDelegate = null;
                _bridge.Instance.SetForegroundObjectDelegate = null;
                _bridge.Instance.SetOpenMoleObjectIdsDelegate = null;
                _bridge.Instance.SetEditorDocumentDelegate = null;
                _bridge.Instance.LocalHistoryStateChangeDelegate = null;
                _bridge.Instance.OpenLinkDelegate = null;
                _bridge.Instance.ExportToFileDelegate = null;
                _bridge.Instance.PrintDocumentDelegate = null;
                _bridge.Instance.ImportFileDelegate = null;
                _bridge.Instance.DownloadFileDelegate = null;
                _bridge.Instance.OpenWindowDelegate = null;
                _bridge.Instance.TranslateDelegate = null;
                _bridge.Instance.UpdateWithHandlerChangesDelegate = null;
                _bridge.Instance.SwitchAccountDelegate = null;
                _bridge.Instance.PasteDelegate = null;
                _bridge.Instance.UpdateLinkedAccountDelegate = null;
                _jsExecutionReady = false;
                _bridge.Instance = null;
            }
        }

        /// <summary>
        /// With a live bridge, back is the app's own Ctrl+[ shortcut. Browser history is used only
        /// without a bridge, for example on the login page.
        /// </summary>
        protected override void GoBack()
        {
            if (_bridge.Instance != null)
            {
                InvokeJsKeyboardShortcut("[", NativeBridge.Modifiers.Control);
                return;
            }

            if (_webView.CanGoBack)
            {
                _webView.Back();
            }
        }

        /// <summary>
        /// Ignored once a Syncer exists, so an outside caller can only redirect the browser during
        /// the login flow.
        /// </summary>
        internal void LoadUrl(String url)
        {
            if (Syncer == null)
            {
                _webView.Load(url);
            }
        }

        protected override void GoForward()
        {
            if (_bridge.Instance != null)
            {
                InvokeJsKeyboardShortcut("]", NativeBridge.Modifiers.Control);
                return;
            }

            if (_webView.CanGoForward)
            {
                _webView.Forward();
            }
        }

        /// <summary>
        /// Requires the main thread. A null user means sign-in failed: the Syncer is dropped, the
        /// login page is reloaded and an error box is shown. Otherwise the Syncer is initialized;
        /// on any status other than Okay the controller handles the error and this window is left
        /// unchanged.
        /// </summary>
        public void Login(User user)
        {
            Check.MainThread();

            if (user != null)
            {
                var result = ApplicationController.Instance.InitializeSyncer(user);
                if (result != ApplicationBridge.InitStatus.Okay)
                {
                    ApplicationController.Instance.HandleSyncerInitError(user, result);
                    return;
                }

                // A new request handler with HasLoggedIn true replaces the one from the
                // constructor.
                _webView.RequestHandler = new MainRequestHandler(this) { LoginDelegate = Login, HasLoggedIn = true };

                // The Syncer is looked up by user id from the controller. InitializeSyncer above
                // only returned a status.
                Syncer = ApplicationController.Instance.GetSyncerForUserId(user.UserId);
                EnableMenuButtons();
                // firstLoad is true here, so LoadContent schedules no extra reload.
                LoadContent(true);
            }
            else
            {
                Syncer = null;
                _webView.Load($"{Host.WebBaseUrl}/account/desktop-login");

                var message = Localization._("We encountered an error signing you in to Quip. There may be a problem with your network connection, or there may be a temporary problem with with the Quip service.");

                System.Windows.Forms.MessageBox.Show(this, message, Localization._("Service Error"),
                MessageBoxButtons.OK, MessageBoxIcon.Error);

            }
        }

        /// <summary>
        /// Leads to one of three results. No Syncer loads the login page. A Syncer with an empty
        /// database starts InitialDownload, which comes back here with firstLoad false. Otherwise a
        /// fresh bridge is created and the app URL loaded. The callers passing true are
        /// WebViewInitialized, Login and the Retry path of OnLoadError.
        /// </summary>
        private void LoadContent(bool firstLoad)
        {
            Check.MainThread();
            // Queued scripts were meant for the page being replaced, so they are discarded before
            // anything new loads.
            _jsOperationQueue.Clear();

            // Reset canGoBack/canGoForward controls
            // Some browser navigation will call change handlers instead of DidCommitNavigationCallback,
            // defeating our workaround states in those scenarios.
            UpdateCanGoBack(_webView.CanGoBack);
            UpdateCanGoForward(_webView.CanGoForward);

            if (Syncer != null)
            {
                if (Syncer.DatabaseIsEmpty())
                {
                    InitialDownload();
                }
                else
                {
                    // Any previous bridge is shut down first, so one view is never driven by two
                    // instances.
                    ShutDownBridge();
                    // Built per load from the current Syncer and the UseEmbeddedEditor setting,
                    // with Login as the login callback.
                    _webView.ResourceRequestHandlerFactory = new ResourceHandlerFactory(Syncer, Settings.Default.UseEmbeddedEditor) { LoginDelegate = Login };
                    // The bridge is created with this window's native handle. All delegates are
                    // attached before Load below, so callbacks raised by the new page find them
                    // set.
                    _bridge.Instance = Syncer.CreateNativeBridge(Handle);
                    _bridge.Instance.InitializeDelegate = NativeBridgeInitialized;
                    _bridge.Instance.ToJsMessageDelegate = ToJsMessage;
                    // WebSocket traffic from the page is sent directly through the Syncer's
                    // socket, without passing through this window.
                    _bridge.Instance.WebSocketMessageDelegate = Syncer.WebSocket.Send;
                    _bridge.Instance.SignOutDelegate = SignOut;
                    _bridge.Instance.SetForegroundObjectDelegate = SetForegroundObject;
                    _bridge.Instance.SetOpenMoleObjectIdsDelegate = SetOpenMoleObjectIds;
                    _bridge.Instance.SetEditorDocumentDelegate = SetEditorDocument;
                    _bridge.Instance.LocalHistoryStateChangeDelegate = LocalHistoryStateChange;
                    _bridge.Instance.OpenLinkDelegate = OpenLink;
                    _bridge.Instance.ExportToFileDelegate = ExportToFile;
                    _bridge.Instance.PrintDocumentDelegate = PrintDocument;
                    _bridge.Instance.ImportFileDelegate = ImportFile;
                    _bridge.Instance.DownloadFileDelegate = DownloadFile;
                    _bridge.Instance.OpenWindowDelegate = OpenNewWindow;
                    // Page strings are translated through the same Localization function the
                    // native UI uses.
                    _bridge.Instance.TranslateDelegate = Localization._;
                    _bridge.Instance.UpdateWithHandlerChangesDelegate = UpdateWithHandlerChanges;
                    _bridge.Instance.SwitchAccountDelegate = ApplicationController.Instance.SwitchAccount;
                    _bridge.Instance.PasteDelegate = Paste;
                    _bridge.Instance.UpdateLinkedAccountDelegate = ApplicationController.Instance.SyncerUpdateLinkedAccount;
                    _bridge.Instance.WarnDatabaseWriteErrorDelegate = ApplicationController.Instance.SyncerHandleDatabaseWriteError;

                    // Runs without awaiting. The subtitle arrives later on the UI thread.
                    SetWindowSubtitle();

                    if (!firstLoad)
                    {
                        // Monkey patch to get around the first load issue of the desktop client.
                        // Effectively, we do a reload, and then the browser fixes itself.
                        _webView.LoadingStateChanged += OnLoadingStateChanged;
                    }

                    // The app page is loaded only after the bridge and resource factory for it are
                    // in place.
                    _webView.Load(Host.ReactAppUrl);

                    // An inactive Syncer is activated. An already active one is told the window
                    // entered the foreground, with firstLoad passed through.
                    if (Syncer.Active == false)
                    {
                        Syncer.BecomeActive();
                    }
                    else
                    {
                        Syncer.EnterForeground(firstLoad);
                    }
                }
            }
            else
            {

                // Without a Syncer, the login URL is built from the base path plus any prefill
                // values. For example, with only _email set, only an email parameter is added;
                // null values are left out.
                var mainLoginUrl = "/account/desktop-login";
                var parameters = new Dictionary<string, string>{};

                if (_email != null)
                {
                    parameters["email"] = _email;
                }
                if (_companyId != null)
                {
                    parameters["company_id"] = _companyId;
                }

                string url = Strings.AddQueryString(mainLoginUrl, parameters);
                _webView.Load($"{Host.WebBaseUrl}{url}");
            }
        }

        /// <summary>
        /// Runs only once. On the first not-loading notification it unsubscribes itself before
        /// reloading, so the reload's own loading changes cannot start another reload.
        /// </summary>
        private void OnLoadingStateChanged(object sender, LoadingStateChangedEventArgs e)
        {
            if (e.IsLoading == false)
            {
                _webView.LoadingStateChanged -= OnLoadingStateChanged;
                _webView.Reload();
            }
        }

        /// <summary>
        /// GetCompanyName runs on the thread pool. The result is applied through
        /// InvokeAsyncIfActive, because UpdateText sets the form's Text.
        /// </summary>
        private async void SetWindowSubtitle()
        {
            await Task.Run(() =>
            {
                var companyName = Syncer.GetCompanyName();
                InvokeAsyncIfActive(() =>
                {
                    _windowSubtitle = companyName;
                    UpdateText();
                });
            });
        }

        /// <summary>
        /// The page title is used when non-empty, otherwise the default title. The subtitle appears
        /// only when more than one account is signed in. Example: title "Notes", subtitle "Team"
        /// and two users give "Notes - Team"; with one user, just "Notes".
        /// </summary>
        private void UpdateText()
        {
            var title = !String.IsNullOrEmpty(_windowTitle) ? _windowTitle : GetDefaultWindowTitle();
            var subtitle = Accounts.Instance.Users.Count > 1 ? _windowSubtitle : "";
            Text = String.IsNullOrEmpty(subtitle) ? title : $"{title} - {subtitle}";
        }

        /// <summary>
        /// Posted with BeginInvoke, so the bridge's call returns at once and the window is created
        /// later on this form's message loop.
        /// </summary>
        private void OpenNewWindow(string objectId, string secretPath)
        {
            BeginInvoke(new MethodInvoker(() => { CreateNewWindow(objectId, secretPath); }));
        }

        /// <summary>
        /// Pastes through the browser, so the page receives the clipboard content as a normal
        /// paste.
        /// </summary>
        private void Paste()
        {
            InvokeAsyncIfActive(() =>
            {
                _webView.Paste();
            });
        }

        /// <summary>
        /// Replays the Syncer's last unsaved-changes data to the page as a non-blocking message. If
        /// ExecuteScriptAsync is called before the page is ready, the message is queued.
        /// </summary>
        private void InitializeUnsavedChangesData()
        {
            if (Syncer.LastUnsavedChangesData != null)
            {
                ToJsMessage(Syncer.LastUnsavedChangesData, false);
            }
        }

        /// <summary>
        /// Called when the page's bridge reports it is ready. InitOptions is built on the thread
        /// pool. Then, on the UI thread, app.desktop.main is evaluated, and only after it succeeds
        /// does the window mark script execution ready, flush queued scripts, and send
        /// linked-account and unsaved-changes data.
        /// </summary>
        private async void NativeBridgeInitialized()
        {
            await Task.Run(() =>
            {
                // Skips all work if the window is closing or closed by the time the thread-pool
                // task runs.
                if (Disposing || IsDisposed)
                {
                    return;
                }

                var initOptions = _bridge.Instance.InitOptions(
                    _objectId,
                    _secretPath,
                    _openSignalsOnLoad,
                    _openMoleOnLoad,
                    _openCopyTemplateDialogOnLoad,
                    _openThreadSource);

                InvokeAsyncIfActive(() =>
                {
                    Logging.Info($"DesktopBridgeInitialized: {_jsOperationQueue.Count} queued JavaScript updates");
                    // initOptions is inserted as the literal argument of app.desktop.main. The
                    // doubled braces in the interpolated string produce single braces in the
                    // script.
                    var script = $@"platform.native.bridge.executeClosure(function() {{app.desktop.main({initOptions})}})";
                    _webView.EvaluateScriptAsync(script).ContinueWith(scriptTask =>
                    {
                        InvokeAsyncIfActive(() =>
                        {
                            // Result is read only when the task did not fault, because reading
                            // Result on a faulted task throws.
                            var response = scriptTask.IsFaulted ? null : scriptTask.Result;
                            if (scriptTask.IsFaulted || !response.Success)
                            {
                                Logging.Exception(new Exception($"CRITICAL: app.desktop.main failed! Error: {(scriptTask.IsFaulted ? scriptTask.Exception.Message : response.Message)}"));
                                // On failure the queue is kept and _jsExecutionReady stays false,
                                // so later async scripts keep queuing and blocking ones are
                                // skipped.
                                return;
                            }

                            // Set before the flush so scripts arriving during the flush run
                            // directly. The flush keeps insertion order, so page updates replay in
                            // the order they were produced.
                            _jsExecutionReady = true;
                            foreach (var queuedScript in _jsOperationQueue)
                            {
                                _webView.ExecuteScriptAsync(queuedScript);
                            }
                            _jsOperationQueue.Clear();

                            // Runs only after the queue is empty, so this data reaches the page
                            // after the replayed updates.
                            ApplicationController.Instance.InitializeLinkedAccountData(this);
                            InitializeUnsavedChangesData();
                        });
                    });
                });
            });
        }

        /// <summary>
        /// Hands the choice to the controller's sign-out prompt, passing this window's user and the
        /// deleteDatabase flag.
        /// </summary>
        private void SignOut(bool deleteDatabase)
        {
            ApplicationController.Instance.SignOutPrompt(UserId, deleteDatabase);
        }

        /// <summary>
        /// Page callback, applied through InvokeAsyncIfActive. It updates the title, the navigation
        /// buttons, the controller's record of the foreground object and the saved window state.
        /// Notifications are dismissed only when a non-null id differs from the previous one, so
        /// repeated reports for the same object do nothing extra.
        /// </summary>
        private void SetForegroundObject(string id, string title, bool canGoBack, bool canGoForward)
        {
            InvokeAsyncIfActive(() =>
            {
                // Compared before the assignment below overwrites the old id.
                var changed = ForegroundObjectId != id;
                ForegroundObjectId = id;
                _windowTitle = title;
                UpdateText();
                if (id != null && changed)
                {
                    ApplicationController.Instance.DismissNotificationsFor(id);
                }
                ApplicationController.Instance.SetForegroundObject(id, title);
                // Saved on every report, including repeats of the same id.
                ApplicationController.Instance.SaveWindowState();
                UpdateCanGoBack(canGoBack);
                UpdateCanGoForward(canGoForward);
                // Keeps crash reports tagged with the object last in front.
                Cef.SetCrashKeyValue("object_id", id);
            });
        }

        /// <summary>
        /// The list passed in is stored as the new OpenMoleObjectIds.
        /// </summary>
        private void SetOpenMoleObjectIds(List<string> objectIds)
        {
            InvokeAsyncIfActive(() =>
            {
                OpenMoleObjectIds = objectIds;
            });
        }

        /// <summary>
        /// A null id from the page disables the editor-only menu items.
        /// </summary>
        private void SetEditorDocument(string id)
        {
            InvokeAsyncIfActive(() => {
                EditorDocumentId = id;
            });
        }

        /// <summary>
        /// Both flags are set together. Each setter refreshes the system menu, so it is refreshed
        /// twice per call.
        /// </summary>
        private void LocalHistoryStateChange(bool canUndo, bool canRedo)
        {
            InvokeAsyncIfActive(() => {
                CanUndo = canUndo;
                CanRedo = canRedo;
            });
        }

        /// <summary>
        /// Requires the main thread and shows the loading overlay while UpdateInbox runs. Success
        /// enters the foreground and reloads with firstLoad false. A failure that leaves the
        /// database empty offers Retry or sign-out. Any other failure falls through to
        /// LoadContent(false).
        /// </summary>
        private async void InitialDownload()
        {
            Check.MainThread();

            loading.Visible = true;
            // The await returns on the UI thread, so the Syncer checks and dialogs below run
            // there.
            bool success = await Syncer.UpdateInbox();
            if (success)
            {
                // Check if the user has already signed out, and the syncer has been released.
                if (Syncer == null)
                {
                    return;
                }

                // With firstLoad false, LoadContent also schedules the one-time reload after the
                // app page first finishes loading.
                Syncer.EnterForeground(false);
                LoadContent(false);            // Database prepopulated, skip navigation and look in new place
            }
            else if (Syncer != null && Syncer.DatabaseIsEmpty())
            {
                var message = Localization._(
                              "We could not download your Quip documents at this time. There may be an issue with your internet connection, or there may be a temporary problem with the Quip service.");
                System.Windows.Forms.DialogResult result = System.Windows.Forms.MessageBox.Show(this, message, Localization._("Service Error"), MessageBoxButtons.RetryCancel, MessageBoxIcon.Error);
                // Retry calls this method again, starting a new async call that awaits another
                // UpdateInbox. There is no retry limit here; each retry needs another click.
                if (result == DialogResult.Retry)
                {
                    InitialDownload();
                }
                else
                {
                    // User cancelled, so sign out and re-try login
                    ApplicationController.Instance.SignOut(true);
                }
            }
            else
            {
                // Reached when the download failed but the database now has data, or the Syncer is
                // gone. LoadContent then shows the app or, with no Syncer, the login page.
                LoadContent(false);
            }
        }

        /// <summary>
        /// Refreshes back/forward state right away, then does the rest through InvokeAsyncIfActive.
        /// Aborted loads are only logged. Other errors set _loadError and offer Retry, which
        /// reloads with firstLoad true, or Cancel, which closes this window, or exits the app when
        /// no accounts remain.
        /// </summary>
        private void OnLoadError(object sender, LoadErrorEventArgs e)
        {
            UpdateCanGoBack(_webView.CanGoBack);
            UpdateCanGoForward(_webView.CanGoForward);

            InvokeAsyncIfActive(() =>
            {
                string logUrl = e.FailedUrl;
                if (Urls.IsLoginCompleteUrl(e.FailedUrl))
                {
                    // Login-complete URLs carry a token in the query, so everything after the
                    // first '?' is replaced before logging.
                    logUrl = e.FailedUrl.Split('?').First() + "?REDACTED"; // Remove auth token
                }
                Logging.Error($"MainWindow.OnLoadError('{logUrl}', {e.ErrorCode}, '{e.ErrorText}')");

                // Shown first, then hidden again for ordinary aborts. Only an aborted
                // login-complete URL leaves it visible, with _loadError untouched.
                loading.Visible = true;
                if (e.ErrorCode == CefErrorCode.Aborted)
                {
                    if (!Urls.IsLoginCompleteUrl(e.FailedUrl))
                    {
                        loading.Visible = false;
                    }
                    return;
                }

                // Keeps the overlay visible through the FrameLoadEnd handler until Retry clears
                // it.
                _loadError = true;

                var message = Localization._("We encountered an error signing you in to Quip. There may be a problem with your network connection, or there may be a temporary error with the service.");
                DialogResult result = System.Windows.Forms.MessageBox.Show(this, message, Localization._("Service Error"), MessageBoxButtons.RetryCancel, MessageBoxIcon.Error);
                if (result == DialogResult.Retry)
                {
                    // Clear load error and show loading indicator
                    _loadError = false;
                    loading.Visible = true;
                    LoadContent(true);
                }
                else
                {
                    // Cancel closes only this window while any account exists. With none left, the
                    // whole application exits.
                    if (Accounts.Instance.Users.Count > 0)
                    {
                        Close();
                    }
                    else
                    {
                        ApplicationController.Instance.Exit();
                    }
                }
            });
        }

        /// <summary>
        /// New windows copy this window's normal-state size and open 30×30 device-independent units
        /// down and right. Example: if Dp2Px returns 45×45 at a window location of (100, 200), the
        /// new window starts at (145, 245).
        /// </summary>
        private (System.Drawing.Size size, FormStartPosition position, System.Drawing.Point location) GetNewWindowInfo()
        {
            var offset = Scaling.Dp2Px(new System.Drawing.Size(30, 30), this);
            // RestoreBounds gives the normal size when this window is maximized or minimized, so a
            // new window is never created at full-screen size.
            return (
                size: WindowState == FormWindowState.Normal ? Size : RestoreBounds.Size,
                position: FormStartPosition.Manual,
                location: new System.Drawing.Point(Location.X + offset.Width, Location.Y + offset.Height)
            );
        }

        /// <summary>
        /// Does nothing without a Syncer. The new window shares this window's Syncer and opens on
        /// objectId and secretPath when they are given.
        /// </summary>
        public void CreateNewWindow(string objectId = null, string secretPath = null)
        {
            if (Syncer == null) return;

            var (size, position, location) = GetNewWindowInfo();
            ApplicationController.Instance.NewWindow(new MainWindow(Syncer, objectId, secretPath)
            {
                Size = size,
                StartPosition = position,
                Location = location
            });
        }

        /// <summary>
        /// Same placement as CreateNewWindow, but opens a PDF preview for pdfUrl under the Syncer.
        /// </summary>
        private void CreateNewPdfPreviewWindow(string pdfUrl, string fileName)
        {
            if (Syncer == null) return;

            var (size, position, location) = GetNewWindowInfo();
            ApplicationController.Instance.NewPdfPreviewWindow(new PdfPreviewWindow(Syncer, pdfUrl, fileName)
            {
                Size = size,
                StartPosition = position,
                Location = location
            });
        }

        /// <summary>
        /// Bridge callback. It is posted to the message loop, then the controller gets the script
        /// together with this window.
        /// </summary>
        private void UpdateWithHandlerChanges(string js)
        {
            BeginInvoke(new MethodInvoker(() =>
            {
                ApplicationController.Instance.UpdateFromHandler(js, this);
            }));
        }

        /// <summary>
        /// Sends js through the bridge's ToJsMessageDelegate, which LoadContent set to ToJsMessage.
        /// So it is base64-decoded and run non-blocking. Without a bridge it does nothing.
        /// </summary>
        public void UpdateFromHandler(string js)
        {
            if (_bridge.Instance != null)
            {
                _bridge.Instance.ToJsMessageDelegate(js, false);
            }
        }

        /// <summary>
        /// Builds a native replacement for the browser's context menu from the CEF parameters. Link
        /// items come first, then edit items and spelling suggestions, with separators only between
        /// groups that exist.
        /// </summary>
        private void ShowContextMenu(IContextMenuParams parameters)
        {
            // CEF coordinates are converted to form pixels so the menu opens under the cursor.
            var position = Scaling.Cef2Px(new System.Drawing.Point(parameters.XCoord, parameters.YCoord), this);
            var suggestions = parameters.DictionarySuggestions;
            var misspelledWord = parameters.MisspelledWord;
            var hasSelection = !string.IsNullOrEmpty(parameters.SelectionText);
            var linkUrl = parameters.LinkUrl;
            var unfilteredLinkUrl = parameters.UnfilteredLinkUrl;
            var isEditable = parameters.IsEditable;

            // Null when there is no link, which the early return below also uses to tell whether
            // any items would be added.
            Action<ContextMenu> addLinkButtons = string.IsNullOrEmpty(linkUrl) ? (Action<ContextMenu>) null : (ContextMenu menu) =>
                {
                    menu.MenuItems.Add(new MenuItem(Localization._("Open Link"), (object sender, EventArgs args) =>
                    {
                        OpenLink(linkUrl);
                    }));

                    menu.MenuItems.Add(new MenuItem(Localization._("Copy Link Address"), (object sender, EventArgs args) =>
                    {
                        // The unfiltered URL is preferred for copying, and the filtered one is
                        // used when it is null.
                        IoUtils.ClipboardSetText(this, unfilteredLinkUrl ?? linkUrl);
                    }));
                };


            // Return early if the context menu doesn't have any buttons we're going to add
            if (!isEditable && addLinkButtons == null && !hasSelection) return;

            // Run on the message loop so that the menu doesn't get deleted out from under us. 
            BeginInvoke(new MethodInvoker(delegate()
            {
                var menu = new ContextMenu();

                // Add buttons for the links
                addLinkButtons?.Invoke(menu);

                // Example: selected text on a read-only page with no link gives Cut (disabled),
                // Copy (enabled), Paste (disabled), a separator and Select All (disabled).
                if (isEditable || hasSelection)
                {
                    if (menu.MenuItems.Count > 0)
                    {
                        // A separator is added only when link items are already present.
                        menu.MenuItems.Add(@"-");
                    }

                    var cut = new MenuItem(Localization._("Cut [menu bar item]"), (object sender, EventArgs args) =>
                    {
                        _webView.Cut();
                    }, Shortcut.CtrlX);
                    // Cut needs both a selection and an editable target. Copy needs only a
                    // selection, while Paste and Select All need only an editable target.
                    cut.Enabled = hasSelection && isEditable;
                    menu.MenuItems.Add(cut);

                    var copy = new MenuItem(Localization._("Copy [menu bar item]"), (object sender, EventArgs args) =>
                    {
                        _webView.Copy();
                    }, Shortcut.CtrlC);
                    copy.Enabled = hasSelection;
                    menu.MenuItems.Add(copy);

                    var paste = new MenuItem(Localization._("Paste [menu bar item]"), (object sender, EventArgs args) =>
                    {
                        _webView.Paste();
                    }, Shortcut.CtrlV);
                    paste.Enabled = isEditable;
                    menu.MenuItems.Add(paste);

                    menu.MenuItems.Add(@"-");

                    var selectAll = new MenuItem(Localization._("Select All [menu bar item]"), (object sender, EventArgs args) =>
                    {
                        _webView.SelectAll();
                    }, Shortcut.CtrlA);
                    selectAll.Enabled = isEditable;
                    menu.MenuItems.Add(selectAll);

                    if (!String.IsNullOrEmpty(misspelledWord))
                    {
                        menu.MenuItems.Add(@"-");

                        // Each suggestion gets its own handler, so each closure replaces the
                        // misspelling with its own word.
                        Func<string, EventHandler> makeHandler = (suggestion) => (object sender, EventArgs args) =>
                        {
                            _webView.ReplaceMisspelling(suggestion);
                        };

                        foreach(var suggestion in suggestions)
                        {
                            menu.MenuItems.Add(new MenuItem(suggestion, makeHandler(suggestion)));
                        }
                        // The separator before Add To Dictionary appears only when there was at
                        // least one suggestion.
                        if (suggestions.Count > 0) {
                            menu.MenuItems.Add(@"-");
                        }

                        // The word is added to the live spell checker and saved in settings; see
                        // AddWordToDictionary.
                        menu.MenuItems.Add(new MenuItem(Localization._("Add To Dictionary [menu bar item]"), (object sender, EventArgs args) => {
                            AddWordToDictionary(misspelledWord);
                        }));
                    }
                }

                // The menu is assigned to the form before Show.
                ContextMenu = menu;
                ContextMenu.Show(this, position);
            }));
        }

        /// <summary>
        /// Builds a fresh submenu on each call from the current window state. Enabled and Checked
        /// flags are read at build time, and menus with no case here come back empty.
        /// </summary>
        protected override ContextMenu CreateMenu(Menus menu)
        {
            var submenu = new ContextMenu();
            // Without a Syncer both count as restricted, so Import and Print are left out.
            var importIsRestricted = true;
            var exportIsRestricted = true;
            if (Syncer != null)
            {
                var companyId = Syncer.GetCompanyId();
                importIsRestricted = Syncer.ImportIsRestricted(companyId);
                exportIsRestricted = Syncer.ExportIsRestricted(companyId);
            }

            switch (menu)
            {
                case Menus.File:
                    submenu.MenuItems.Add(new MenuItem(Localization._("New Document [menu bar item]") + "\tCtrl+Alt+N",    FileMenu_NewDocumentClick));
                    submenu.MenuItems.Add(new MenuItem(Localization._("New Message [menu bar item]") + "\tCtrl+Alt+M",     FileMenu_NewMessageClick));
                    submenu.MenuItems.Add(@"-");
                    if (!importIsRestricted)
                    {
                        submenu.MenuItems.Add(new MenuItem(Localization._("Import… [menu bar item]"),      FileMenu_ImportClick));
                        submenu.MenuItems.Add(@"-");
                    }
                    if (!exportIsRestricted)
                    {
                        // Print is present only when export is allowed, and enabled only while an
                        // editor document is open.
                        submenu.MenuItems.Add(new MenuItem(Localization._("Print [menu bar item]") + "\tCtrl+P",
                            FileMenu_PrintClick)
                        { Enabled = EditorDocumentId != null });
                        submenu.MenuItems.Add(@"-");
                    }
                    submenu.MenuItems.Add(new MenuItem(Localization._("Exit [menu bar item]"),          FileMenu_ExitClick));
                    break;

                case Menus.Edit:
                    submenu.MenuItems.Add(new MenuItem(Localization._("Undo [menu bar item]") + "\tCtrl+Z",      EditMenu_UndoClick)
                    { Enabled = EditorDocumentId != null && CanUndo });
                    submenu.MenuItems.Add(new MenuItem(Localization._("Redo [menu bar item]") + "\tCtrl+Y",      EditMenu_RedoClick)
                    { Enabled = EditorDocumentId != null && CanRedo });
                    submenu.MenuItems.Add(@"-");
                    submenu.MenuItems.Add(new MenuItem(Localization._("Cut [menu bar item]") + "\tCtrl+X",      EditMenu_CutClick));
                    submenu.MenuItems.Add(new MenuItem(Localization._("Copy [menu bar item]") + "\tCtrl+C",     EditMenu_CopyClick));
                    submenu.MenuItems.Add(new MenuItem(Localization._("Paste [menu bar item]") + "\tCtrl+V",    EditMenu_PasteClick));
                    submenu.MenuItems.Add(@"-");
                    submenu.MenuItems.Add(new MenuItem(Localization._("Select All [menu bar item]") + "\tCtrl+A", EditMenu_SelectAllClick));
                    submenu.MenuItems.Add(@"-");

                    // Find and its sub-items are enabled only when the foreground object's id type
                    // is a thread.
                    var findItem = new MenuItem(Localization._("Find [menu bar item]"))
                    {
                        Enabled = ForegroundObjectId != null && Ids.GetType(ForegroundObjectId) == Ids.THREAD,
                    };
                    submenu.MenuItems.Add(findItem);

                    findItem.MenuItems.Add(new MenuItem(Localization._("Find… [menu bar item]") + "\tCtrl+F",                 EditMenu_FindClick));
                    findItem.MenuItems.Add(new MenuItem(Localization._("Find Next [menu bar item]") + "\tCtrl+G",            EditMenu_FindNextClick));
                    findItem.MenuItems.Add(new MenuItem(Localization._("Find Previous [menu bar item]") + "\tCtrl+Shift+G",  EditMenu_FindPreviousClick));
                    findItem.MenuItems.Add(new MenuItem(Localization._("Use Selection for Find [menu bar item]") + "\tCtrl+E", EditMenu_FindSelectionClick));

                    submenu.MenuItems.Add(@"-");
                    // Checked shows the inverse of DisableSpellcheck, because the stored setting
                    // is a "disable" flag.
                    submenu.MenuItems.Add(new MenuItem(Localization._("Spell Check [menu bar item]"),                     EditMenu_SpellCheckClick) { Checked = !Settings.Default.DisableSpellcheck });

                    break;

                case Menus.View:
                    submenu.MenuItems.Add(new MenuItem(Localization._("Refresh [menu bar item]") + "\tCtrl+R",  ViewMenu_RefreshClick));
                    submenu.MenuItems.Add(@"-");
                    // Example: at level 4 Zoom In is disabled; at level 0 Actual Size is disabled;
                    // at -4 Zoom Out is disabled.
                    submenu.MenuItems.Add(new MenuItem(Localization._("Zoom In [menu bar item]") + "\tCtrl +",   ViewMenu_ZoomInClick)     { Enabled = WebViewZoomLevel != MaxZoom });
                    submenu.MenuItems.Add(new MenuItem(Localization._("Zoom Out [menu bar item]") + "\tCtrl -",   ViewMenu_ZoomOutClick)    { Enabled = WebViewZoomLevel != MinZoom });
                    submenu.MenuItems.Add(new MenuItem(Localization._("Actual Size [menu bar item]") + "\tCtrl+0", ViewMenu_ActualSizeClick) { Enabled = WebViewZoomLevel != 0 });
                    submenu.MenuItems.Add(@"-");

                    submenu.MenuItems.Add(new MenuItem(Localization._("Toggle Conversation [menu bar item]") + "\tCtrl+Alt+C", ViewMenu_ToggleConversationClick) { Enabled = EditorDocumentId != null });
                    submenu.MenuItems.Add(@"-");

                    submenu.MenuItems.Add(new MenuItem(Localization._("Back [menu bar item]") + "\tCtrl+[", ViewMenu_BackClick));
                    submenu.MenuItems.Add(new MenuItem(Localization._("Updates [menu bar item]") + "\tCtrl+Shift+D", ViewMenu_UpdatesClick));
                    submenu.MenuItems.Add(new MenuItem(Localization._("Folders [menu bar item]") + "\tCtrl+Shift+A", ViewMenu_FoldersClick));
                    submenu.MenuItems.Add(new MenuItem(Localization._("Search… [menu bar item]") + "\tCtrl+Alt+O", ViewMenu_SearchClick));
                    break;

                case Menus.Window:
                    submenu.MenuItems.Add(new MenuItem(Localization._("New Window [menu bar item]") + "\tCtrl+N",   WindowMenu_NewWindowClick));
                    submenu.MenuItems.Add(new MenuItem(Localization._("Close [menu bar item]") + "\tAlt+F4",   WindowMenu_CloseClick));
                    // The separator and the window entries get DisableSystemMenuTag, unlike the
                    // other items.
                    submenu.MenuItems.Add(new MenuItem(@"-") { Tag = DisableSystemMenuTag });
                    // Lists every open window from the controller, with a check beside this one.
                    // Clicking an entry activates that window.
                    foreach (MainWindow window in ApplicationController.OpenWindows)
                    {
                        // A window with no reported title is labeled with the Updates caption.
                        var title = String.IsNullOrEmpty(window._windowTitle) ? Localization._("Updates [menu bar item]") : window._windowTitle;
                        submenu.MenuItems.Add(new MenuItem(title, (object sender, EventArgs e) => { window.Activate(); }) { Checked = window == this, Tag = DisableSystemMenuTag });
                    }
                    break;

                case Menus.Help:
                    submenu.MenuItems.Add(new MenuItem(Localization._("View Help [menu bar item]") + "\tCtrl+F1",                     HelpMenu_ViewHelpClick));
                    submenu.MenuItems.Add(new MenuItem(Localization._("Keyboard Shortcuts [menu bar item]") + "\tCtrl+/",          HelpMenu_KeyboardShortcutsClick));
                    submenu.MenuItems.Add(@"-");
                    submenu.MenuItems.Add(new MenuItem(Localization._("Check for Updates… [menu bar item]"),                       HelpMenu_CheckForUpdatesClick));
                    submenu.MenuItems.Add(@"-");
                    submenu.MenuItems.Add(new MenuItem(Localization._("Compatibility Mode [menu bar item]"),                       HelpMenu_CompatibilityModeClick) { Checked = Settings.Default.CompatibilityMode });
                    // Only end users get this toggle. For others, the Debug menu items below are
                    // shown whenever the Debug menu is built.
                    if (Accounts.IsEndUser())
                    {
                        submenu.MenuItems.Add(new MenuItem(Localization._("Show Debug Menu [menu bar item]"),                         HelpMenu_ShowDebugMenu) { Checked = Settings.Default.ShowDebugMenu });
                    }
                    submenu.MenuItems.Add(@"-");
                    submenu.MenuItems.Add(new MenuItem(Localization._("About Quip [menu bar item]"),                               HelpMenu_AboutQuipClick));
                    break;

                // End users see only Developer Tools, Clear All Chromium Cookies and Send
                // Diagnostic Report; the other items need a non-end-user account.
                case Menus.Debug:
                    if (!Accounts.IsEndUser())
                    {
                        submenu.MenuItems.Add(new MenuItem("CSS Reload",                                                     DebugMenu_CssReloadClick));
                        submenu.MenuItems.Add(new MenuItem("Hard Reload\tCtrl+F5",                                           DebugMenu_HardReloadClick));
                    }
                    submenu.MenuItems.Add(new MenuItem("Developer Tools\tCtrl+L",                                        DebugMenu_DeveloperToolsClick));
                    submenu.MenuItems.Add(new MenuItem("Clear All Chromium Cookies",                                     DebugMenu_ClearChromiumCookiesClick));
                    if (!Accounts.IsEndUser())
                    {
                        submenu.MenuItems.Add(@"-");
                        submenu.MenuItems.Add(new MenuItem("New Model Browser",                                              DebugMenu_NewModelBrowserClick));
                        submenu.MenuItems.Add(new MenuItem("Component Lab",                                                  DebugMenu_ComponentLabClick));
                        submenu.MenuItems.Add(@"-");
                    }
                    if (!Accounts.IsEndUser())
                    {
                        submenu.MenuItems.Add(new MenuItem("Use Local Server",                                               DebugMenu_UseLocalServerClick) { Checked = Settings.Default.UseLocalServer });
                        submenu.MenuItems.Add(new MenuItem("Show Proto Definition",                                          DebugMenu_ShowProtoDefinitionClick));
                        submenu.MenuItems.Add(new MenuItem("Use Embedded Editor",                                            DebugMenu_UseEmbeddedEditorClick) { Checked = Settings.Default.UseEmbeddedEditor });
                        submenu.MenuItems.Add(new MenuItem("Show Console\tCtrl+9",                                           DebugMenu_ShowConsoleClick) { Checked = Settings.Default.ShowConsole });
                        submenu.MenuItems.Add(new MenuItem("Wipe Database",                                              DebugMenu_WipeDatabase));
                        submenu.MenuItems.Add(@"-");
                    }
                    submenu.MenuItems.Add(new MenuItem("Send Diagnostic Report\tCtrl+6",                                 DebugMenu_SendDiagnosticReportClick));
                    if (!Accounts.IsEndUser())
                    {
                        submenu.MenuItems.Add(@"-");
                        submenu.MenuItems.Add(new MenuItem("Crash Application",                                              DebugMenu_CrashApplicationClick));
                    }
                    break;
            }

            return submenu;
        }

        /// <summary>
        /// The new value is saved before the restart prompt, so declining keeps it saved.
        /// </summary>
        private void HelpMenu_ShowDebugMenu(object sender, EventArgs e)
        {
            Settings.Default.ShowDebugMenu = !Settings.Default.ShowDebugMenu;
            Settings.Default.Save();

            PromptForRestartOnSettingsChange(Localization._("You must restart Quip in order to change the debug menu visibility settings"));
        }

        /// <summary>
        /// Like most items in these menus, this forwards a keyboard shortcut to the page through
        /// InvokeJsKeyboardShortcut, so the page's own handler does the work.
        /// </summary>
        private void FileMenu_NewDocumentClick(object sender, EventArgs e)
        {
            InvokeJsKeyboardShortcut("n", NativeBridge.Modifiers.Alt | NativeBridge.Modifiers.Control);
        }

        private void FileMenu_NewMessageClick(object sender, EventArgs e)
        {
            InvokeJsKeyboardShortcut("m", NativeBridge.Modifiers.Alt | NativeBridge.Modifiers.Control);
        }

        private void FileMenu_ImportClick(object sender, EventArgs e)
        {
            // Uses request id -1 and no folder, as the public ImportFile does.
            ImportFile(-1, null);
        }

        private void FileMenu_PrintClick(object sender, EventArgs e)
        {
            InvokeJsKeyboardShortcut("p", NativeBridge.Modifiers.Control);
        }

        private void FileMenu_ExitClick(object sender, EventArgs e)
        {
            ApplicationController.Instance.Exit();
        }

        private void EditMenu_UndoClick(object sender, EventArgs e)
        {
            // The undo runs through the bridge. Check.True checks its boolean result, and a live
            // bridge is needed, because Instance is used directly.
            Check.True(_bridge.Instance.InvokeOp("UNDO", NativeBridge.KeyboardShortcut.UNDO));
        }

        private void EditMenu_RedoClick(object sender, EventArgs e)
        {
            Check.True(_bridge.Instance.InvokeOp("REDO", NativeBridge.KeyboardShortcut.REDO));
        }

        /// <summary>
        /// Cut, Copy, Paste and Select All act on the browser directly, not through the bridge.
        /// </summary>
        private void EditMenu_CutClick(object sender, EventArgs e)
        {
            _webView.Cut();
        }

        private void EditMenu_CopyClick(object sender, EventArgs e)
        {
            _webView.Copy();
        }

        private void EditMenu_PasteClick(object sender, EventArgs e)
        {
            _webView.Paste();
        }

        private void EditMenu_SelectAllClick(object sender, EventArgs e)
        {
            _webView.SelectAll();
        }

        private void EditMenu_FindClick(object sender, EventArgs e)
        {
            InvokeJsKeyboardShortcut("f", NativeBridge.Modifiers.Control);
        }

        private void EditMenu_FindNextClick(object sender, EventArgs e)
        {
            InvokeJsKeyboardShortcut("g", NativeBridge.Modifiers.Control);
        }

        private void EditMenu_FindPreviousClick(object sender, EventArgs e)
        {
            InvokeJsKeyboardShortcut("g", NativeBridge.Modifiers.Control | NativeBridge.Modifiers.Shift);
        }

        private void EditMenu_FindSelectionClick(object sender, EventArgs e)
        {
            InvokeJsKeyboardShortcut("e", NativeBridge.Modifiers.Control);
        }

        private void EditMenu_SpellCheckClick(object sender, EventArgs e)
        {
            MenuSpellCheckCommandHandler();
        }

        /// <summary>
        /// Refresh is the page's Ctrl+R shortcut, not a browser reload; hard reload is
        /// HardReloadCommandHandler.
        /// </summary>
        private void ViewMenu_RefreshClick(object sender, EventArgs e)
        {
            InvokeJsKeyboardShortcut("r", NativeBridge.Modifiers.Control);
        }

        private void ViewMenu_ZoomInClick(object sender, EventArgs e)
        {
            ZoomInCommandHandler();
        }

        private void ViewMenu_ZoomOutClick(object sender, EventArgs e)
        {
            ZoomOutCommandHandler();
        }

        private void ViewMenu_ActualSizeClick(object sender, EventArgs e)
        {
            ZoomResetCommandHandler();
        }

        private void ViewMenu_ToggleConversationClick(object sender, EventArgs e)
        {
            // Using control-alt-c here instead of the web-side keybinding
            // because it seems that web keybindings don't work on Windows.
            InvokeJsKeyboardShortcut("c", NativeBridge.Modifiers.Alt | NativeBridge.Modifiers.Control);
        }

        /// <summary>
        /// Same shortcut that GoBack sends when a bridge is live.
        /// </summary>
        private void ViewMenu_BackClick(object sender, EventArgs e)
        {
            InvokeJsKeyboardShortcut("[", NativeBridge.Modifiers.Control);
        }

        private void ViewMenu_UpdatesClick(object sender, EventArgs e)
        {
            InvokeJsKeyboardShortcut("d", NativeBridge.Modifiers.Control | NativeBridge.Modifiers.Shift);
        }

        private void ViewMenu_FoldersClick(object sender, EventArgs e)
        {
            InvokeJsKeyboardShortcut("a", NativeBridge.Modifiers.Control | NativeBridge.Modifiers.Shift);
        }

        private void ViewMenu_SearchClick(object sender, EventArgs e)
        {
            InvokeJsKeyboardShortcut("o", NativeBridge.Modifiers.Alt | NativeBridge.Modifiers.Control);
        }

        /// <summary>
        /// Opens the new window on the current folder when a folder is in front.
        /// </summary>
        private void WindowMenu_NewWindowClick(object sender, EventArgs e)
        {
            CreateNewWindowWithActiveFolder();
        }

        private void WindowMenu_CloseClick(object sender, EventArgs e)
        {
            Close();
        }


        private void HelpMenu_ViewHelpClick(object sender, EventArgs e)
        {
            // Opened through OpenLink, like other links.
            OpenLink("https://help.example");
        }

        private void HelpMenu_KeyboardShortcutsClick(object sender, EventArgs e)
        {
            InvokeJsKeyboardShortcut("/", NativeBridge.Modifiers.Control);
        }

        private void HelpMenu_CheckForUpdatesClick(object sender, EventArgs e)
        {
            // The update check is handed to the controller with this window passed along.
            ApplicationController.Instance.CheckForUpdates(this);
        }

        private void HelpMenu_CompatibilityModeClick(object sender, EventArgs e)
        {
            CompatibilityModeCommandHandler();
        }

        private void HelpMenu_AboutQuipClick(object sender, EventArgs e)
        {
            (new About(this)).ShowDialog();
        }

        private void DebugMenu_CssReloadClick(object sender, EventArgs e)
        {
            // Runs cssReload.reload() directly in the page, without the executeClosure wrapper or
            // the ready queue.
            _webView.ExecuteScriptAsync("cssReload.reload()");
        }

        private void DebugMenu_HardReloadClick(object sender, EventArgs e)
        {
            HardReloadCommandHandler();
        }

        private void DebugMenu_DeveloperToolsClick(object sender, EventArgs e)
        {
            ShowDevToolsCommandHandler();
        }

        private void DebugMenu_ClearChromiumCookiesClick(object sender, EventArgs e)
        {
            // Affects Chromium's global cookie store, not just this window.
            ClearChromiumCookies();
        }

        private void DebugMenu_NewModelBrowserClick(object sender, EventArgs e)
        {
            System.Windows.Forms.MessageBox.Show(this, "You're gonna wanna go ahead and implement this.", "Ya Burnt!",
            MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private void DebugMenu_ComponentLabClick(object sender, EventArgs e)
        {
            System.Windows.Forms.MessageBox.Show(this, "You're gonna wanna go ahead and implement this.", "Ya Burnt!",
            MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private void DebugMenu_UseLocalServerClick(object sender, EventArgs e)
        {
            ToggleLocalServerCommandHandler();
        }

        private void DebugMenu_ShowProtoDefinitionClick(object sender, EventArgs e)
        {
            ShowProtoDefinitionCommandHandler();
        }

        private void DebugMenu_UseEmbeddedEditorClick(object sender, EventArgs e)
        {
            ToggleEmbeddedEditorCommandHandler();
        }

        private void DebugMenu_ShowConsoleClick(object sender, EventArgs e)
        {
            ToggleShowConsoleCommandHandler();
        }

        private void DebugMenu_SendDiagnosticReportClick(object sender, EventArgs e)
        {
            SendDiagnosticReportCommandHandler();
        }

        private void DebugMenu_WipeDatabase(object sender, EventArgs e)
        {
            // The controller's MaybeWipeDb is called with true.
            ApplicationController.Instance.MaybeWipeDb(true);
        }

        private void DebugMenu_CrashApplicationClick(object sender, EventArgs e)
        {
            (new CrashDialog(_webView)).Show();
        }

        /// <summary>
        /// Requires a live bridge, because Instance is used without a null check. Callers reached
        /// through menus or shortcuts rely on the page having loaded with a bridge.
        /// </summary>
        private void InvokeJsKeyboardShortcut(string key, NativeBridge.Modifiers modifiers)
        {
            _bridge.Instance.InvokeJsKeyboardShortcut(key, modifiers);
        }

        /// <summary>
        /// Prints by asking the server to convert the document to a PDF with auto_print and
        /// for_print set. The bytes are written to a temp file, and that file is loaded in a
        /// temporary browser added to this form. Success or failure goes back to the page through
        /// PrintedDocument, with requestId as the key.
        /// </summary>
        private void PrintDocument(int requestId, string title, string documentId, string secretPath, string documentHtml, string printOptions, string printOptionsBinary, string blobIds)
        {
            Logging.Info($"Print: Starting printing of {documentId}");
            var authToken = Syncer?.User.AuthToken;

            // Logs any error and reports the result to the bridge if one is still live. If the
            // bridge has gone, the report is dropped.
            Action<bool, string> printCallback = (success, errorMessage) =>
            {
                if (!String.IsNullOrEmpty(errorMessage))
                {
                    Logging.Error(errorMessage);
                }

                if (_bridge.Instance != null)
                {
                    _bridge.Instance.PrintedDocument(requestId, success);
                }
            };

            // Without a Syncer or token, failure is reported at once and nothing is requested.
            if (authToken == null)
            {
                printCallback(false, "Invalid token");
                return;
            }

            // Captured now, so the temp folder is chosen for the user who asked to print even if
            // the Syncer changes before the callback.
            var userId = Syncer.User.UserId;
            Action<bool, string, byte[]> apiCallback = (success, message, resultBytes) =>
            {
                if (!success)
                {
                    printCallback(false, message);
                    return;
                }

                // Example: documentId "abc" writes abc.pdf in that user's temp folder. A later
                // print of the same document overwrites it.
                var tempPath = Path.Combine(IoUtils.GetTempFolderPath(userId), documentId + ".pdf");

                Logging.Data("Print: Pdf fetched successfully. Downloading to " + tempPath);
                File.WriteAllBytes(tempPath, resultBytes);

                // The temporary browser must be created and added on the UI thread, so this part
                // goes through InvokeAsyncIfActive.
                InvokeAsyncIfActive(() =>
                {
                    var printView = new ChromiumWebBrowser(tempPath);

                    printView.LoadError += delegate (object loadSender, LoadErrorEventArgs loadArgs)
                    {
                        printCallback(false, "Print view load error");
                        // Removal and disposal are posted with BeginInvoke instead of running
                        // inside the browser's own event.
                        BeginInvoke(new MethodInvoker(() => { Controls.Remove(printView); printView.Dispose(); }));
                    };

                    printView.FrameLoadEnd += delegate (object printSender, FrameLoadEndEventArgs printArgs)
                    {
                        printCallback(true, null);
                        BeginInvoke(new MethodInvoker(() => { Controls.Remove(printView); printView.Dispose(); })); // Delete the blank pdf view
                    };

                    // The PDF view is added only to load the file; "auto_print" was requested in
                    // the conversion options. Both load handlers remove the view again and dispose it.
                    Controls.Add(printView); // Add an empty Pdf view to print from
                });
            };

            // For print the file type is always pdf. These options carry the page's HTML and print
            // settings to the server unchanged.
            var options = new Dictionary<string, string>
            {
                { "auto_print", "1" },
                { "for_print", "1" },
                { "document_html", documentHtml },
                { "print_options", printOptions },
                { "print_options_binary", printOptionsBinary },
                { "blob_ids", blobIds },
            };
            Api.ConvertToFileType(authToken, "pdf", documentId, secretPath, options, apiCallback);
        }

        /// <summary>
        /// Goes through InvokeAsyncIfActive because the bridge and LifeSpanHandler both call it.
        /// </summary>
        private void OpenLink(string url)
        {
            InvokeAsyncIfActive(() =>
            {
                IoUtils.OpenLink(this, url);
            });
        }

        /// <summary>
        /// Checks the file type and token, asks the server to convert the document, then shows a
        /// Save dialog on the UI thread and writes the bytes with Dialogs.SaveFile. The page is
        /// told the result through ExportedToFile, with requestId as the key.
        /// </summary>
        private void ExportToFile(int requestId, string title, string filetype, string documentId, string secretPath, string tableId, string documentHtml, string printOptions, string printOptionsBinary, string blobIds)
        {
            Action<bool, string> exportCallback = (success, errorMessage) =>
            {
                if (!String.IsNullOrEmpty(errorMessage))
                {
                    Logging.Error("Export failed: " + errorMessage);
                }

                if (_bridge.Instance != null)
                {
                    _bridge.Instance.ExportedToFile(requestId, success);
                }
            };

            // Only docx, pdf, xlsx, csv and html are accepted. A null or other type fails before
            // any request is made.
            if (filetype == null || !new List<String> { "docx", "pdf", "xlsx", "csv", "html" }.Contains(filetype))
            {
                exportCallback(false, "Export to file failed, invalid filetype.");
                return;
            }

            Logging.Info("Starting export " + documentId + " into " + filetype);
            var authToken = this.Syncer?.User.AuthToken;
            if (authToken == null)
            {
                exportCallback(false, "Export failed, invalid token.");
                return;
            }

            // The API callback may arrive on any thread, so everything, including failure
            // reporting, goes through InvokeAsyncIfActive.
            Action<bool, string, byte[]> callback = (success, message, resultBytes) =>
            {
                // Ensure the action happens on the UI thread.
                InvokeAsyncIfActive(() =>
                {
                    if (!success)
                    {
                        exportCallback(false, message);
                        return;
                    }

                    Logging.Data("Export fetched successfully");

                    // pdf keeps this default filter. The other four accepted types each replace it
                    // below.
                    string filter = "PDF Files (*.pdf)|*.pdf";
                    if (filetype.Equals("docx"))
                    {
                        filter = "Word Files (*.docx)|*.docx";
                    }
                    else if (filetype.Equals("xlsx"))
                    {
                        filter = "Excel Files (*.xlsx)|*.xlsx";
                    }
                    else if (filetype.Equals("csv"))
                    {
                        filter = "CSV Files (*.csv)|*.csv";
                    }
                    else if (filetype.Equals("html"))
                    {
                        filter = "HTML Files (*.html)|*.html";
                    }

                    // The suggested file name comes from the document title, made valid for the
                    // file system. The folder starts at the last one the user chose.
                    using (var dialog = new SaveFileDialog
                    {
                        Title = Localization._("Save the file"),
                        Filter = filter,
                        DefaultExt = filetype,
                        FileName = IoUtils.ValidFileName(title),
                        InitialDirectory = IoUtils.GetLastUserChosenDirectory(),
                    })
                    {
                        if (dialog.ShowDialog(this) == DialogResult.OK)
                        {
                            // The chosen folder is remembered only when the user confirms.
                            IoUtils.SetLastUserChosenDirectory(Path.GetDirectoryName(dialog.FileName));
                            Dialogs.SaveFile(this, dialog, resultBytes);
                        }
                    }
                    // Reported as success once the file was fetched, whether or not the user saved
                    // it or cancelled the dialog.
                    exportCallback(true, null);

                });
            };

            // Server will properly set default values if we don't set any, but it's 
            // better to set them here first to avoid confusion later
            Dictionary<string, string> options = new Dictionary<string, string>
            {
                { "table_id", tableId },
                { "document_html", documentHtml },
                { "print_options", printOptions },
                { "print_options_binary", printOptionsBinary },
                { "blob_ids", blobIds },
            };

            // The converted file comes back through the callback, not through this call's return.
            Api.ConvertToFileType(authToken, filetype, documentId, secretPath, options, callback);
        }

        /// <summary>
        /// Requires the main thread. It imports a given path without a dialog, shows the overlay
        /// until the API answers, and reports to the page with request id -1. It uses Syncer.User
        /// directly, so a Syncer must be present.
        /// </summary>
        public void ImportFile(string filePath)
        {
            Check.MainThread();
            if (Disposing || IsDisposed)
            {
                return;
            }

            loading.Visible = true;
            Action<byte[], string> apiCallback = (responseBytes, errorMessage) =>
            {
                // Hidden before the result is reported, whether the import worked or not.
                loading.Visible = false;
                var error = !String.IsNullOrEmpty(errorMessage);
                if (error)
                {
                    Logging.Error("Import failure: " + errorMessage);
                }

                // The bridge call runs on the thread pool rather than on the caller of this
                // callback.
                Task.Run(() =>
                {
                    if (_bridge.Instance != null)
                    {
                        _bridge.Instance.ImportedFile(-1, responseBytes, error);
                    }
                });
            };

            // With folderId null, the import has no target folder.
            Api.ImportFile(Syncer.User.AuthToken, filePath, null /*folderId*/, apiCallback);
        }

        /// <summary>
        /// Page-initiated import. It checks the token, then shows an open-file dialog through
        /// Invoke, so the caller waits until the dialog closes. The result, including cancellation,
        /// goes back under requestId.
        /// </summary>
        private void ImportFile(int requestId, string folderId)
        {
            if (Disposing || IsDisposed)
            {
                return;
            }

            Action<byte[], string> successCallback = (responseBytes, errorMessage) =>
            {
                var error = !String.IsNullOrEmpty(errorMessage);
                if (error)
                {
                    Logging.Error("Import failure: " + errorMessage);
                }

                Task.Run(() =>
                {
                    if (_bridge.Instance != null)
                    {
                        _bridge.Instance.ImportedFile(requestId, responseBytes, error);
                    }
                });
            };

            var authToken = Syncer?.User.AuthToken;
            if (authToken == null)
            {
                // Reported as an error with no bytes.
                successCallback(null, "Invalid auth token");
                return;
            }

            Invoke(new MethodInvoker(() =>
            {
                // Builds the pattern list from the controller's extensions. For example, ".docx"
                // and ".txt" give "*.docx; *.txt" in the first filter entry; "All files" is always
                // offered second.
                var supportedExtensions = String.Join("; ", ApplicationController.ImportFileExtensions.Select(e => "*" + e));
                var filter = $"Supported Files (Quip)|{supportedExtensions}|All files (*.*)|*.*";

                using (var dialog = new OpenFileDialog
                {
                    Title = Localization._("Choose a file"),
                    CheckFileExists = true,
                    Filter = filter,
                    InitialDirectory = IoUtils.GetLastUserChosenDirectory()
                })
                {
                    // Shown without an owner argument, unlike the export Save dialog.
                    if (dialog.ShowDialog() == DialogResult.OK)
                    {
                        var filePath = dialog.FileName;
                        IoUtils.SetLastUserChosenDirectory(Path.GetDirectoryName(filePath));
                        Api.ImportFile(authToken, filePath, folderId, successCallback);
                    }
                    else
                    {
                        // Cancelling reports no bytes and no error message, so the page sees error
                        // false with null data.
                        successCallback(null, null);
                    }
                }
            }));
        }

        public void OpenSignals()
        {
            // Opens the signals bell through a bridge operation. Check.True checks that the bridge
            // accepted it, and a live bridge is required.
            Check.True(_bridge.Instance.InvokeOp("OPEN_SIGNALS_BELL", NativeBridge.KeyboardShortcut.OPEN_BELL));
        }

        public void FocusMessage(string messageId)
        {
            // Forwarded to the bridge unchanged; needs a live bridge.
            _bridge.Instance.FocusMessage(messageId);
        }
        

        public void OpenChatMole(String threadId, String messageId = null)
        {
            // Forwarded to the bridge unchanged. messageId may be null.
            _bridge.Instance.OpenChatMole(threadId, messageId);
        }

        /// <summary>
        /// Decodes the base64 UTF-8 payload into a script. Blocking messages run synchronously with
        /// a timeout; others are queued or posted.
        /// </summary>
        public void ToJsMessage(string pbliteBase64, bool blocking)
        {
            var script = Strings.FromBase64Utf8(pbliteBase64);
            if (blocking)
            {
                ExecuteScriptBlocking(script);
            }
            else
            {
                ExecuteScriptAsync(script);
            }
        }

        /// <summary>
        /// Must run on the UI thread and waits at most 5 s for the page. Unlike ExecuteScriptAsync,
        /// it drops the script instead of queuing it when the bridge is not ready, and it logs how
        /// long each call took.
        /// </summary>
        private void ExecuteScriptBlocking(string script)
        {
            Check.True(InvokeRequired == false);

            // Artificially increase the time taken for batches that update the mole
            if (SlowBlocking)
            {

                var message = "Artificially increasing JS execution time by ";
                int duration = 10000;
                Logging.Info(message + duration + "ms.");
                
                // The script runs on a new stackframe, so we can't make things easily from main.js.
                // This also allows us to invoke many times, without stomping action defs from the 
                // last time.
                script += "; function p(m) { var d = new Date(); var c = null; do { c = new Date(); } while (c - d < m); };";
				// Appends a call to the helper p above with duration 10000, so the page stays busy
				// for about 10 s before the closure returns.
				script += $"p({duration});";
            }

            // The wrapping happens after the SlowBlocking additions, so the helper and its call
            // run inside the blocking closure.
            script = $"platform.native.bridge.executeClosureBlocking(function() {{ {script} }})";

            if (_webView.IsDisposed || _webView.Disposing)
            {
                return;
            }

            // Skipped rather than queued. A blocking update sent before the page is ready is lost.
            if (_bridge.Instance == null || _jsExecutionReady == false)
            {
                Logging.Warn("Skipping blocking JS execution, bridge is not operational.");
                return;
            }

            var start = System.DateTime.Now;

            try
            {
                var task = _webView.EvaluateScriptAsync(script);
                // Timeout at 5s
                var timeout = TimeSpan.FromSeconds(5);
                try
                {
                    // A timeout stops only this wait; the script may still finish in the page
                    // later.
                    if (!task.Wait(timeout))
                    {
                        Logging.Warn("Blocking JS took more than " + timeout.TotalSeconds + "s, bailing.");
                    }
                    else if (!task.Result.Success)
                    {
                        Logging.Error("Error executing blocking JS");
                    }
                }
                catch (AggregateException ex)
                {
                    // A fault inside the wait is logged here.
                    Logging.Error("Blocking JS threw: " + ex.InnerExceptions);
                }
            }
            catch (Exception)
            {
                // Other exceptions around the call are logged as a dropped update.
                Logging.Warn("CEF is shutting down. Dropping update.");
            }

            var elapsed = System.DateTime.Now - start;
            Logging.Info("Blocking JS took " + elapsed.TotalSeconds + "s.");

        }

        /// <summary>
        /// Wraps the script before the thread hop, so anything queued is already wrapped. If the
        /// bridge is not ready, the script is queued for NativeBridgeInitialized; otherwise it is
        /// fired without waiting for a result.
        /// </summary>
        private void ExecuteScriptAsync(string script)
        {
            script = $"platform.native.bridge.executeClosure(function() {{ {script} }})";
            InvokeAsyncIfActive(() =>
            {
                if (_webView.IsDisposed || _webView.Disposing)
                {
                    return;
                }

                if (_bridge.Instance == null || _jsExecutionReady == false)
                {
                    // Runs on the UI thread, where NativeBridgeInitialized also flushes, so
                    // queuing and flushing do not interleave.
                    _jsOperationQueue.Add(script);
                    return;
                }

                try
                {
                    _webView.ExecuteScriptAsync(script);
                }
                catch (Exception)
                {
                    Logging.Warn("CEF is shutting down. Dropping update.");
                }
            });
        }

        /// <summary>
        /// Walks all top-level windows and keeps the one owned by this process whose title is a
        /// developer-tools URL. It returns IntPtr.Zero when none is found.
        /// </summary>
        private IntPtr GetDevToolsHwnd()
        {
            var hDevTools = IntPtr.Zero;
            User32.EnumWindows((IntPtr hWnd, IntPtr lParam) =>
            {
                UInt32 pid;
                User32.GetWindowThreadProcessId(hWnd, out pid);
                if (pid == Process.GetCurrentProcess().Id && Urls.IsDeveloperToolsUrl(User32.GetWindowText(hWnd)))
                {
                    // Expects at most one such window per process; Check.True flags a second
                    // match.
                    Check.True(hDevTools == IntPtr.Zero);
                    hDevTools = hWnd;
                }
                // Returning true keeps the enumeration going over every window.
                return true;
            }, IntPtr.Zero);

            return hDevTools;
        }

        /// <summary>
        /// Requires the main thread. End users get developer tools only with ShowDebugMenu on.
        /// </summary>
        private void ShowDevToolsCommandHandler()
        {
            Check.MainThread();
            if (Accounts.IsEndUser() && Settings.Default.ShowDebugMenu == false)
            {
                return;
            }

            // Looked up before ShowDevTools, so only a newly created window gets resized, and an
            // existing one keeps the user's placement.
            var hDevTools = GetDevToolsHwnd();

            _webView.ShowDevTools();  // Force show the window in case it's hidden.

            // If the Dev Tools window doesn't already exist, resize it once it gets constructed
            if (hDevTools == IntPtr.Zero)
            {
                ResizeDevTools();
            }
        }

        /// <summary>
        /// Puts the developer tools over the lower half of this window. Example: Bounds (100, 50,
        /// 1000×800) gives position (92, 450) and size 1017×408, keeping the z-order.
        /// </summary>
        private void ResizeDevTools()
        {
            var hDevTools = GetDevToolsHwnd();

            if (hDevTools != IntPtr.Zero)
            {
                // Window goes in front of the main window, resizes to be half the height of the main window, and flush to the bottom.
                User32.SetWindowPos(hDevTools, IntPtr.Zero, Bounds.X - 8, Bounds.Y + Bounds.Height / 2, Bounds.Width + 17, Bounds.Height / 2 + 8, (uint)User32.SWP.NOZORDER);
            }
            else
            {
                // Retry after a timeout, but without a spinlock that will hang everything
                var dt = new DispatcherTimer(DispatcherPriority.Send);
                // Each tick stops its own timer before retrying, so one timer runs at a time. A
                // new one is started every 100 ms until the window is found.
                dt.Tick += (object s, EventArgs e) =>
                {
                    dt.Stop();
                    ResizeDevTools();
                };
                dt.Interval = TimeSpan.FromMilliseconds(100);
                dt.Start();
            }
        }

        /// <summary>
        /// The first pass logs each cookie and the second deletes them, so the log shows what was
        /// removed.
        /// </summary>
        private void ClearChromiumCookies()
        {
            Logging.Info("Clearing the following cookies:");
            Cef.GetGlobalCookieManager().VisitAllCookies(new LogCookieVisitor());
            Cef.GetGlobalCookieManager().VisitAllCookies(new DeleteCookieVisitor());
        }

        private void CreateNewWindowCommandHandler()
        {
            CreateNewWindowWithActiveFolder();
        }

        /// <summary>
        /// A folder in front becomes the new window's objectId. Any other foreground object opens
        /// the new window with no target.
        /// </summary>
        private void CreateNewWindowWithActiveFolder()
        {
            string folderId = null;
            if (ForegroundObjectId != null && Ids.GetType(ForegroundObjectId) == Ids.FOLDER)
            {
                folderId = ForegroundObjectId;
            }
            CreateNewWindow(folderId);
        }

        /// <summary>
        /// Static, so its message boxes have no owner window. The upload result decides which
        /// message replaces the prompt text.
        /// </summary>
        private static void SendDiagnosticReportCommandHandler()
        {
            var message = "Would you like to send a diagnostic report to Quip to help us diagnose your application's problems?";
            DialogResult result = System.Windows.Forms.MessageBox.Show(Localization._(message), Localization._("Upload"), MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            if (result == DialogResult.OK)
            {
                ApplicationController.UploadDiagnostic(error =>
                {
                    if (String.IsNullOrEmpty(error))
                    {
                        message = "Your diagnostic report has been uploaded.";
                        System.Windows.Forms.MessageBox.Show(Localization._(message), Localization._("Quip"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        message = "We could not upload your diagnostic report at this time. There may be a problem with your network connection, or there may be a temporary error with the Quip service. Please try again later.";
                        System.Windows.Forms.MessageBox.Show(Localization._(message), Localization._("Error"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                });
            }
        }

        /// <summary>
        /// Only for non-end users. Cancel changes nothing, No saves the switched value without
        /// exiting, and Yes saves it and exits the app.
        /// </summary>
        private static void ToggleLocalServerCommandHandler()
        {
            if (Accounts.IsEndUser())
            {
                return;
            }

            // The list order gives the "from ... to ..." wording. Example: with UseLocalServer
            // true it reads "local to production"; with false the list is reversed and reads
            // "production to local".
            var servers = new List<string> { "local", "production" };
            if (!Settings.Default.UseLocalServer)
            {
                servers.Reverse();
            }

            var message = $"Switch servers from {servers[0]} to {servers[1]}?";
            message += "\n\n";
            message += "You'll need to restart the app for changes to take effect. Restart now?";
            System.Windows.Forms.DialogResult result = System.Windows.Forms.MessageBox.Show(message, "Switch Servers", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (result == DialogResult.Cancel)
            {
                return;
            }

            Settings.Default.UseLocalServer = !Settings.Default.UseLocalServer;
            Settings.Default.Save();

            // Any result other than Cancel and No here is Yes.
            if (result != DialogResult.No)
            {
                ApplicationController.Instance.Exit();
            }
        }

        private static void ShowProtoDefinitionCommandHandler()
        {
            // Shows Host.Instance.ProtoDescription in a plain message box.
            var message = $"{Host.Instance.ProtoDescription}";
            System.Windows.Forms.MessageBox.Show(message, "Proto",
            MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Same prompt pattern as ToggleLocalServerCommandHandler, applied to UseEmbeddedEditor.
        /// That setting is also read by each new ResourceHandlerFactory.
        /// </summary>
        private static void ToggleEmbeddedEditorCommandHandler()
        {
            if (Accounts.IsEndUser())
            {
                return;
            }

            var editors = new List<string> { "embedded", "server" };
            if (!Settings.Default.UseEmbeddedEditor)
            {
                editors.Reverse();
            }

            var message = $"Switch editor from {editors[0]} to {editors[1]}?";
            message += "\n\n";
            message += "You'll need to restart the app for changes to take effect. Restart now?";
            System.Windows.Forms.DialogResult result = System.Windows.Forms.MessageBox.Show(message, "Switch Resources", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (result == DialogResult.Cancel)
            {
                return;
            }

            Settings.Default.UseEmbeddedEditor = !Settings.Default.UseEmbeddedEditor;
            Settings.Default.Save();

            if (result != DialogResult.No)
            {
                ApplicationController.Instance.Exit();
            }
        }

        /// <summary>
        /// Same pattern for ShowConsole, but the message prints the raw booleans, for example "from
        /// False to True".
        /// </summary>
        private static void ToggleShowConsoleCommandHandler()
        {
            if (Accounts.IsEndUser())
            {
                return;
            }

            var message = $"Switch console display from {Settings.Default.ShowConsole} to {!Settings.Default.ShowConsole}?";
            message += "\n\n";
            message += "You'll need to restart the app for changes to take effect. Restart now?";
            System.Windows.Forms.DialogResult result = System.Windows.Forms.MessageBox.Show(message, "Console", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (result == DialogResult.Cancel)
            {
                return;
            }

            Settings.Default.ShowConsole = !Settings.Default.ShowConsole;
            Settings.Default.Save();

            if (result != DialogResult.No)
            {
                ApplicationController.Instance.Exit();
            }
        }

        /// <summary>
        /// The setting is saved before the restart prompt, so answering No keeps the new value
        /// saved.
        /// </summary>
        private void CompatibilityModeCommandHandler()
        {
            Settings.Default.CompatibilityMode = !Settings.Default.CompatibilityMode;
            Settings.Default.Save();

            PromptForRestartOnSettingsChange(Localization._("You must restart Quip in order to change the compatibility mode settings"));

        }

        /// <summary>
        /// Only for non-end users. Reload(true) is CefSharp's reload that bypasses the cache.
        /// </summary>
        private void HardReloadCommandHandler()
        {
            if (Accounts.IsEndUser())
            {
                return;
            }

            Logging.Info("Reloading....");
            _webView.Reload(true);
        }

        /// <summary>
        /// Each zoom command sets the level and then reads it back with RefreshZoomLevel, so the
        /// menu state shows what the browser actually applied.
        /// </summary>
        private async void ZoomResetCommandHandler()
        {
            _webView.SetZoomLevel(0);
            await RefreshZoomLevel();
        }

        private async void ZoomInCommandHandler()
        {
            // Example: at level 3, Min(3 + 1, 4) gives 4. At 4 the result stays 4, and Zoom In is
            // then disabled in the menu.
            _webView.SetZoomLevel(Math.Min(await _webView.GetZoomLevelAsync() + 1, MaxZoom));
            await RefreshZoomLevel();
        }

        private async void ZoomOutCommandHandler()
        {
            // Example: at level -4, Max(-4 - 1, -4) stays at -4.
            _webView.SetZoomLevel(Math.Max(await _webView.GetZoomLevelAsync() - 1, MinZoom));
            await RefreshZoomLevel();
        }

        /// <summary>
        /// The cast drops any fractional part, so a level of 1.5 is recorded as 1.
        /// </summary>
        private async Task RefreshZoomLevel()
        {
            var newZoom = await _webView.GetZoomLevelAsync();
            WebViewZoomLevel = (int)newZoom;
        }

        /// <summary>
        /// Flips DisableSpellcheck and saves it right away, before asking about a restart.
        /// </summary>
        private void MenuSpellCheckCommandHandler()
        {
            Settings.Default.DisableSpellcheck = !Settings.Default.DisableSpellcheck;
            Settings.Default.Save();

            PromptForRestartOnSettingsChange(Localization._("You must restart Quip in order to change the spell check settings"));
        }

        /// <summary>
        /// Yes restarts the application through the controller's RestartForAutoUpdate. No leaves
        /// the saved setting for a later start.
        /// </summary>
        private void PromptForRestartOnSettingsChange(string message)
        {
            message += "\n\n";
            message += Localization._("Would you like to restart now?");
            DialogResult result = System.Windows.Forms.MessageBox.Show(this, message,
                Localization._("Quip"), MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (result == DialogResult.Yes)
            {
                ApplicationController.Instance.RestartForAutoUpdate();
            }
        }


        private void MainWindow_Load(object sender, EventArgs e)
        {
            // The form's Load event is passed on to OnWindowLoad.
            OnWindowLoad();
        }

        /// <summary>
        /// The order matters. The page gets WINDOW_WILL_CLOSE while the bridge is still live, then
        /// the bridge is shut down and the browser disposed before the controller is told, and the
        /// Syncer is cleared last.
        /// </summary>
        private void MainWindow_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (_bridge.Instance != null)
            {
                // The final true argument goes with this operation only. Check.True checks the
                // returned boolean.
                Check.True(_bridge.Instance.InvokeOp("WINDOW_WILL_CLOSE", NativeBridge.KeyboardShortcut.CLOSE_WINDOW, true));
            }
            ShutDownBridge();
            _webView.Dispose();
            ApplicationController.Instance.WindowWillClose(this);
            Syncer = null;

            // The controller's UserClosingWindow is told only about closes the user started, not
            // ones started by the app or the system.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                ApplicationController.Instance.UserClosingWindow();
            }
        }

        /// <summary>
        /// Exact keyData lookup in the shortcut table. A match is posted with BeginInvoke and the
        /// key is consumed; anything else goes to the base class.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            KeyboardShortcutHandler commandHandler;
            if (_keyboardShortcuts.TryGetValue(keyData, out commandHandler))
            {
                BeginInvoke(new MethodInvoker(() => { commandHandler(); }));
                return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        bool IKeyboardHandler.OnKeyEvent(IWebBrowser browserControl, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey)
        {
            // Returning false leaves normal key events to the browser.
            return false;
        }

        bool IKeyboardHandler.OnPreKeyEvent(IWebBrowser browserControl, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut)
        {
            // Called by CEF before the page handles the key. Returning InvokeKeyHandler's true
            // tells CEF the event was handled, so the page never receives it.
            return InvokeKeyHandler(modifiers, windowsKeyCode);
        }

        /// <summary>
        /// Downloads a file from a server, or locally.
        /// </summary>
        /// <param name="fileName">When null, the fileName is read from the remote server</param>
        private void DownloadFile(string threadId, string secretPath, string hash, string fileName)
        {
            // Runs through InvokeAsyncIfActive. A file name ending in .pdf, in any letter case
            // such as "Report.PDF", opens a preview window. Anything else, including a null name,
            // opens a modal DownloadWindow for the blob URL, which needs a Syncer.
            InvokeAsyncIfActive(() =>
            {
                string uri = BlobDownloader.GetApiBlobUrl(threadId, secretPath, hash);
                if (!String.IsNullOrEmpty(fileName) &&
                    String.Equals(Path.GetExtension(fileName), ".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    CreateNewPdfPreviewWindow(uri, fileName);
                    return;
                }

                var deviceVersion = DeviceVersion.Instance().GetDeviceVersion();
                // The using block disposes the dialog once ShowDialog returns.
                using (var downloadWindow = new DownloadWindow(Syncer.User, deviceVersion, uri, fileName))
                {
                    downloadWindow.StartPosition = FormStartPosition.CenterParent;
                    downloadWindow.ShowDialog(this);
                }
            });
        }

        /// <summary>
        /// Turns a page URL into an API download. The file name comes from the "name" query
        /// parameter, which may be null, and the path is prefixed with "/2".
        /// </summary>
        public void DownloadFileUri(string url)
        {
            InvokeAsyncIfActive(() =>
            {
                var uri = new Uri(url);
                var fileName = System.Web.HttpUtility.ParseQueryString(uri.Query).Get("name");
                // Because the relative part starts with "/", it replaces any path on ApiBaseUrl.
                // Example: path "/blob/x" becomes "/2/blob/x" at the API host.
                var apiUrl = new Uri(new Uri(Host.ApiBaseUrl), "/2" + uri.AbsolutePath).ToString();
                using (var downloadWindow = new DownloadWindow(Syncer.User, DeviceVersion.Instance().GetDeviceVersion(), apiUrl, fileName))
                {
                    downloadWindow.StartPosition = FormStartPosition.CenterParent;
                    downloadWindow.ShowDialog(this);
                }
            });
        }

        /// <summary>
        /// These values are useful for windows that do not have an active user
        /// So that we can sign in, and then load the appropriate content directly,
        /// instead of having to set a default folder at sign in.
        /// </summary>
        /// <param name="objectId"></param>
        /// <param name="secretPath"></param>
        public void updateObjectIdAndSecretPath(String objectId, String secretPath)
        {
            // Only changes the targets while signed out. Once a Syncer exists, the call is
            // ignored.
            if (Syncer == null)
            {
                _objectId = objectId;
                _secretPath = secretPath;
            }
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // FormClosing may already have disposed the browser, so it is disposed here only if it
            // is not disposed yet.
            if (disposing)
            {
                if (!_webView.IsDisposed)
                {
                    _webView.Dispose();
                }
            }

            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.panel = new Panel();
            this.loading = new System.Windows.Forms.Integration.ElementHost();
            this.SuspendLayout();
            // 
            // panel
            // 
            this.panel.Dock = DockStyle.Fill;
            this.panel.Location = new System.Drawing.Point(0, 0);
            this.panel.Margin = new Padding(4, 5, 4, 5);
            this.panel.Name = "panel";
            this.panel.Size = new System.Drawing.Size(1534, 1475);
            this.panel.TabIndex = 0;
            // 
            // loading
            // 
            this.loading.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(247)))), ((int)(((byte)(247)))), ((int)(((byte)(249)))));
            this.loading.Dock = DockStyle.Fill;
            this.loading.Location = new System.Drawing.Point(0, 0);
            this.loading.Margin = new Padding(4, 5, 4, 5);
            this.loading.Name = "loading";
            this.loading.Size = new System.Drawing.Size(1534, 1475);
            this.loading.TabIndex = 1;
            this.loading.Text = "elementHost1";
            this.loading.Child = null;
            // 
            // MainWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(12F, 25F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1534, 1475);
            this.Controls.Add(this.loading);
            this.Controls.Add(this.panel);
            this.Icon = Desktop.Properties.Resources.Icon;
            this.Margin = new Padding(4, 5, 4, 5);
            this.Name = "MainWindow";
            this.Text = "Quip";
            this.FormClosing += new FormClosingEventHandler(MainWindow_FormClosing);
            this.Load += new System.EventHandler(MainWindow_Load);
            this.ResumeLayout(false);

        }
        #endregion
    }
}
