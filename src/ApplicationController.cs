/*
 * Runs the whole desktop process: Main allows one instance per machine user and build, queues
 * command-line links and files in a shared file, then builds this controller, which starts CEF,
 * loads accounts, creates one Syncer per signed-in user and opens or restores browser windows.
 * Syncers call back on their own threads through delegates, and the controller moves each call
 * onto the WPF Dispatcher before it touches windows; most window methods assert the main thread.
 * The _syncers map, keyed by user id, and the set of open MainWindow forms are the shared state
 * that sign-in, sign-out, notifications and window restore all read and change. Timers drive
 * foreground/background switching and Squirrel update checks. User settings carry window layout,
 * recent threads for the jump list and restart flags between runs.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Shell;
using static Desktop.Win32;

using CefSharp;
using CefSharp.WinForms;
using H.NotifyIcon;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;

using Application = System.Windows.Forms.Application;
using FormWindowState = System.Windows.Forms.FormWindowState;
using MessageBox = System.Windows.Forms.MessageBox;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using Size = System.Drawing.Size;
using Squirrel;

using Desktop.Properties;

namespace Desktop {
    /// <summary>
    /// ApplicationContext whose lifetime is the message loop started in Main; calling ExitThread on
    /// it ends Application.Run and raises ApplicationExit, which OnApplicationExit handles.
    /// </summary>
    class ApplicationController : ApplicationContext {
        /// <summary>
        /// Minutes the app may go without an active window of this process before
        /// UpdateBackgroundState moves all syncers to the background.
        /// </summary>
        const double BackgroundGracePeriodMinutes = 5.0;
        /// <summary>
        /// Cap on Settings.Default.Recent; SetForegroundObject keeps only the newest this many
        /// entries.
        /// </summary>
        const int MaxRecentItems = 5;
        /// <summary>
        /// Passed to CefSettings so that CEF runs its browser UI on its own thread instead of being
        /// pumped by this process's message loop.
        /// </summary>
        const bool MultiThreadedMessageLoop = true;

        /// <summary>
        /// Set once in Main before Application.Run, so tray commands and other code reached from
        /// the message loop can find the controller.
        /// </summary>
        public static ApplicationController Instance { get; private set; }

        /// <summary>
        /// Owned from Main until OnApplicationExit releases it; while it is held, later launches
        /// find it taken and hand over to this instance.
        /// </summary>
        readonly Mutex _singleInstanceMutex;
        /// <summary>
        /// Live syncers keyed by user id. InitializeSyncer fills it, ShutDownSyncers empties it,
        /// and DoSignOutAccount removes one entry.
        /// </summary>
        readonly Dictionary<string, Syncer> _syncers;

        /// <summary>
        /// Captured in the constructor on the main thread; background callbacks use it to get back
        /// onto that thread.
        /// </summary>
        public System.Windows.Threading.Dispatcher Dispatcher { get; private set; }
        /// <summary>
        /// Last time a window of this process was active; compared against
        /// BackgroundGracePeriodMinutes.
        /// </summary>
        DateTime _lastForegroundTime;

        /// <summary>
        /// Set once an update has been downloaded. From then on DoCheckForUpdates skips the
        /// network, and closing the last window triggers a restart.
        /// </summary>
        bool _autoUpdateSuccess;
        /// <summary>
        /// Dev builds never apply updates; DoCheckForUpdates returns Debug for them.
        /// </summary>
        static bool AppUpdateDisabled => Build.IsDevBuild();
        /// <summary>
        /// Period of the repeating update timer: 1 minute in dev builds (60,000 ms), otherwise 30
        /// minutes (1,800,000 ms).
        /// </summary>
        readonly int _updateCheckIntervalMs = (AppUpdateDisabled ? 1 : 30) * 60 * 1000;
        /// <summary>
        /// Shorter 300,000 ms interval used to retry the update prompt later while a window has
        /// editable content focused.
        /// </summary>
        readonly int _updateCheckDelayIntervalMs = 5 * 60 * 1000;
        /// <summary>
        /// Stops update checks from overlapping; set and cleared only inside DoCheckForUpdates.
        /// </summary>
        bool _autoUpdateRunning;
        /// <summary>
        /// Created on the first scheduled check; DoBackgroundCheckForUpdates changes its Interval
        /// to postpone the prompt or return to the normal cycle.
        /// </summary>
        static System.Timers.Timer autoUpdateTimer;

        /// <summary>
        /// Tray icon created by the first successful InitializeSyncer. It is hidden rather than
        /// disposed while no syncers run, and disposed on exit.
        /// </summary>
        TaskbarIcon _taskbarIcon;
        /// <summary>
        /// When set, OnApplicationExit asks Squirrel to start the app again after shutdown.
        /// </summary>
        bool _restarting;
        /// <summary>
        /// User of the last window to close, kept so InitialWindow can reopen that account; cleared
        /// after use or when that user signs out.
        /// </summary>
        string _lastWindowUserId;

        /// <summary>
        /// Either 0 or 1, held as an int so Interlocked.Exchange can flip it; limits the database
        /// write error dialog to one showing per process.
        /// </summary>
        int _hasShownWriteErrorDialog = 0;
        
        /// <summary>
        /// Wraps Squirrel failures so that Logging records them as non-fatal.
        /// </summary>
        public class NonFatalSquirrelException : Logging.NonFatalException {
            public NonFatalSquirrelException(Exception inner) : base(inner) {}
        }

        /// <summary>
        /// Wraps jump list failures so that Logging records them as non-fatal instead of stopping
        /// startup.
        /// </summary>
        public class NonFatalJumpListException : Logging.NonFatalException {
            public NonFatalJumpListException(Exception inner) : base(inner) {}
        }

        /// <summary>
        /// Private; only Main constructs it, passing the mutex it already owns. The order of steps
        /// matters: the WPF Application must exist before InitJumpList sets a jump list on
        /// Application.Current, settings are upgraded and restored before anything reads them, and
        /// CEF is initialized before any window is created.
        /// </summary>
        ApplicationController(Mutex singleInstanceMutex) {
            _singleInstanceMutex = singleInstanceMutex;
            _syncers = new Dictionary<string, Syncer>();
            Dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            InitWpfApplication();
            InitAppCenter();
            UpgradeSettings();
            RestoreSettingsAfterUpdate();
            InitJumpList();

            CefSharpSettings.WcfTimeout = TimeSpan.Zero;

            // All CEF cache data lives in a cache folder beside the executable, with the shared
            // browser cache in its global subfolder.
            var basePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cache");
            CefSettings settings = new CefSettings {
                LogSeverity = LogSeverity.Error,
                LogFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cef.log"),
                RootCachePath = basePath,
                CachePath = Path.Combine(basePath, "global"),
                Locale = Build.GetLocale(),
                MultiThreadedMessageLoop = MultiThreadedMessageLoop,
            };
            CefSharpSettings.FocusedNodeChangedEnabled = true;
            // When DisableSpellcheck is set, CEF is given a locales folder path that does not
            // exist.
            if (Properties.Settings.Default.DisableSpellcheck) {
                settings.LocalesDirPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NO_SUCH_FILE");
            }
            settings.CefCommandLineArgs["touch-events"] = "enabled";
            settings.CefCommandLineArgs["allow-file-access-from-files"] = "1";
            settings.CefCommandLineArgs["disable-databases"] = "1";
            // Set before Cef.Initialize so that the CEF processes started from here inherit it;
            // crash reports are posted to an endpoint on the web host.
            Environment.SetEnvironmentVariable(
                    "CEF_CRASH_REPORTER_SERVER_URL",
                    $"{Host.WebBaseUrl}/-/report-windows-cef-crash");

            // Cef.Initialize returns false when it fails; no browser window can be shown without
            // it, so construction stops here.
            if (!Cef.Initialize(settings)) {
                throw new Exception("Failed to initialze CEF");
            }
            Application.ApplicationExit += OnApplicationExit;

            // Accounts must be loaded before MaybeWipeDb and InitializeSyncers, because both read
            // Accounts.Instance.Users.
            Accounts.Instance.Load();
            new ApplicationHiddenWindow().Show();

            // Holding Ctrl or Shift during launch offers a database wipe. When that path runs it
            // re-creates syncers and login windows itself, so the normal restore is skipped.
            bool wipedDb = MaybeWipeDb(force: false, initializeSyncers: true);
            if (!wipedDb) {
                // On failure InitializeSyncers has already shown an error and closed windows, so
                // nothing is restored. RestoreWindowState is queued so that it runs once
                // Application.Run is pumping the dispatcher.
                if (InitializeSyncers()) {
                    Dispatcher.InvokeAsync(RestoreWindowState);
                }
            }

            _lastForegroundTime = DateTime.Now;

            // Fires repeatedly every BackgroundGracePeriodMinutes * 1000 ms (5000 ms with the
            // current constant); each tick re-checks foreground state on the dispatcher.
            System.Timers.Timer backgroundTimer =
                    new System.Timers.Timer(BackgroundGracePeriodMinutes * 1000);
            backgroundTimer.Elapsed += UpdateBackgroundState;
            backgroundTimer.Enabled = true;

            Logging.Info(
                    $"UPDATE Update check interval is {_updateCheckIntervalMs / 1000.0}s");
            // The first update check waits a random time in [0, interval), for example anywhere up
            // to 1,800,000 ms in release builds, which spreads the first checks of clients started
            // together over the interval.
            int delayIntervalMs = new Random().Next(_updateCheckIntervalMs);
            Logging.Info(
                    $"UPDATE Checking for update in {delayIntervalMs / 1000.0}s");
            System.Timers.Timer autoUpdateCheckTimer = new System.Timers.Timer(delayIntervalMs);
            autoUpdateCheckTimer.Elapsed += StartBackgroundCheckForUpdates;
            // One-shot timer; StartBackgroundCheckForUpdates then creates the repeating
            // autoUpdateTimer.
            autoUpdateCheckTimer.AutoReset = false;
            autoUpdateCheckTimer.Enabled = true;
        }

        /// <summary>
        /// Creating the WPF Application sets Application.Current, which the jump list and the WPF
        /// tray menu rely on; only one can exist per process.
        /// </summary>
        static void InitWpfApplication() {
            new WpfApplication();   // 1 time init code
        }

        /// <summary>
        /// Release builds send unhandled exceptions on the WinForms UI thread to
        /// Application_ThreadException for logging instead of the default error dialog, and start
        /// App Center analytics and crash reporting.
        /// </summary>
        static void InitAppCenter() {
            // Don't track app analytics in DevBuild.
            if (Build.IsDevBuild()) {
                return;
            }
            Application.ThreadException += Application_ThreadException;
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            AppCenter.Start("<appcenter-app-secret>", typeof(Analytics), typeof(Crashes));
        }
        
        /// <summary>
        /// Because the exception is handled here, the message loop keeps running after it is
        /// logged.
        /// </summary>
        static void Application_ThreadException(object sender, ThreadExceptionEventArgs e) {
            Logging.Exception(e.Exception, nameof(Application_ThreadException));
        }

        /// <summary>
        /// Builds a fresh list on each access, so callers may close windows while looping over it.
        /// Only MainWindow forms are included, not dialogs.
        /// </summary>
        public static List<MainWindow> OpenWindows =>
                Application.OpenForms.OfType<MainWindow>().ToList();

        /// <summary>
        /// Runs on exit in this order: the tray icon and CEF go first, then syncers are told the
        /// app is exiting, then the single-instance mutex is released before any restart.
        /// </summary>
        void OnApplicationExit(object sender, EventArgs e) {
            if (_taskbarIcon != null) {
                _taskbarIcon.Dispose();
                _taskbarIcon = null;
            }
            Cef.Shutdown();
            if (_syncers.Count > 0) {
                // A failing syncer stops the rest of the loop, but the error is only logged so
                // that exit continues.
                try {
                    foreach (var syncer in _syncers.Values) {
                        syncer.ApplicationExiting();
                    }
                } catch (Exception ex) {
                    Logging.Warn("Error shutting down syncer: " + ex);
                }
            }
            _singleInstanceMutex.ReleaseMutex();

            // Set by RestartForAutoUpdate; by now the mutex is free for the new process.
            if (_restarting) {
                UpdateManager.RestartApp();
            }
        }

        /// <summary>
        /// Parses an app link into (object id, secret path, thread source, is template). Anything
        /// that starts with neither of the two link schemes, or is not a valid URI, yields nulls
        /// and false.
        /// </summary>
        static Tuple<string, string, string, bool> ExtractJaltetraId(string file) {
            if (!file.StartsWith("jaltetra:") && !file.StartsWith("jaltetradev:")) {
                return Tuple.Create<string, string, string, bool>(null, null, null, false);
            }
            Uri uri;
            try {
                uri = new Uri(file);
            } catch (UriFormatException) {
                return Tuple.Create<string, string, string, bool>(null, null, null, false);
            }
            var hostname = file.Substring(uri.Scheme.Length + 3, uri.Host.Length);
            var queryParams = HttpUtility.ParseQueryString(uri.Query);
            // Example: a host of 11 characters becomes objectId; with a 1-character host and
            // ?object=abc, objectId becomes "abc" and secretPath stays null.
            var objectId = hostname.Length == 11 ? hostname : queryParams.Get("object");
            var secretPath = hostname.Length == 12 ? hostname : null;
            var threadSource = queryParams.Get("source");
            // A template parameter with any value, even an empty one, marks a template link.
            var isTemplate = queryParams.Get("template") != null;
            return Tuple.Create(objectId, secretPath, threadSource, isTemplate);
        }

        /// <summary>
        /// Accepts a login callback link only if its redirect_uri parses and points at the web
        /// host's Google login page or its desktop-login-complete page. Returns that redirect URL,
        /// otherwise null.
        /// </summary>
        static string ExtractJaltetraLoginUrl(string file) {
            if (!file.StartsWith("jaltetra-login:")) {
                return null;
            }
            Uri uri;
            try {
                uri = new Uri(file);
            } catch (UriFormatException) {
                return null;
            }
            var queryParams = HttpUtility.ParseQueryString(uri.Query);
            var redirectUri = queryParams.Get("redirect_uri");
            if (redirectUri == null) {
                return null;
            }
            Uri redirectUriParsed;
            try {
                redirectUriParsed = new Uri(redirectUri);
            } catch (UriFormatException) {
                return null;
            }

            // Check whether the base url does not match, or is not the desktop complete page.
            var redirectBase = redirectUriParsed.Scheme + "://" + redirectUriParsed.Host;
            if (redirectUriParsed.Port > -1 && !redirectUriParsed.IsDefaultPort) {
                redirectBase += ":" + redirectUriParsed.Port;
            }
            // This is an exact string comparison, so the rebuilt base must match WebBaseUrl
            // character for character, including any trailing slash.
            if (redirectBase != Host.WebBaseUrl ||
                    (redirectUriParsed.AbsolutePath != "/-/login/google" &&
                    redirectUriParsed.AbsolutePath != "/account/desktop-login/complete")) {
                return null;
            }
            return redirectUri;
        }

        /// <summary>
        /// Opens a window for each pending link or file. The window argument, when given, is reused
        /// for the first item only while no account has a syncer.
        /// </summary>
        bool NewImportWindows(string[] filePaths, MainWindow window = null) {
            Check.MainThread();
            // This returns true for any non-empty list, and every branch below opens or reuses a
            // window, so callers skip opening their default window.
            if (filePaths.Any()) {
                bool usedWindow = false;
                foreach (var file in filePaths) {
                    // Both parsers run on every entry; a link that carries an id takes priority
                    // over the login-link check.
                    var jaltetraInfo = ExtractJaltetraId(file);
                    string objectId = jaltetraInfo.Item1;
                    string secretPath = jaltetraInfo.Item2;
                    string jaltetraLoginUrl = ExtractJaltetraLoginUrl(file);
                    if (!string.IsNullOrEmpty(objectId) || !string.IsNullOrEmpty(secretPath)) {
                        string source = jaltetraInfo.Item3;
                        // With signed-in accounts, each link gets its own new window for the user
                        // of the newest window, opening the copy-template dialog for template
                        // links.
                        if (_syncers.Count > 0) {
                            NewWindowForSyncer(
                                    _syncers[NewWindowUser()],
                                    objectId,
                                    secretPath,
                                    openSignalsBell: false,
                                    openMole: false,
                                    openCopyTemplateDialog: jaltetraInfo.Item4,
                                    openThreadSource: source);
                        } else if (!usedWindow) {
                            // With no accounts only the first link or file is used: it goes to the
                            // given window or to a new initial window, and later entries are
                            // ignored.
                            if (window == null) {
                                InitialWindow(objectId, secretPath);
                            } else {
                                window.updateObjectIdAndSecretPath(objectId, secretPath);
                            }
                            usedWindow = true;
                        }
                    } else if (jaltetraLoginUrl != null) {
                        // Accounts are already loaded by the time window is active.
                        var activeWindow = OpenWindows.LastOrDefault(w => w.Syncer == null) ??
                                ShowLogin();
                        // The login URL goes to the newest syncer-less (login) window, or to a new
                        // login window when none is open.
                        activeWindow.LoadUrl(jaltetraLoginUrl);
                    } else if (_syncers.Count > 0) {
                        // Any other entry is treated as a file path and imported into a new window
                        // for the current user.
                        NewWindowForSyncer(_syncers[NewWindowUser()], openCopyTemplateDialog: false).ImportFile(file);
                    } else if (!usedWindow) {
                        if (window == null) {
                            InitialWindow();
                        } else {
                            window.updateObjectIdAndSecretPath(null, null);
                        }
                        usedWindow = true;
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Picks the user of the newest open window that has one, or falls back to
        /// Accounts.ArbitraryUser when there is none. The result is used as a key into _syncers, so
        /// it must name a user that has a syncer.
        /// </summary>
        static string NewWindowUser() =>
                OpenWindows.Where(w => w?.UserId != null).Select(w => w.UserId).DefaultIfEmpty(Accounts.ArbitraryUser.UserId).Last();

        /// <summary>
        /// Creates a syncer-less window and lets the overload's delegate set up login before the
        /// window is shown. It is then sized to 1024x700 device-independent pixels, converted to
        /// physical pixels for that window's display.
        /// </summary>
        MainWindow ShowLogin(ShowLoginDelegate setupWindow) {
            Check.MainThread();
            var window = new MainWindow(null, null, null, false, false, openCopyTemplateDialogOnLoad: false, null);
            if (setupWindow != null) {
                setupWindow(window);
            }
            window.Size = Scaling.Dp2Px(new Size(1024, 700), window);
            NewWindow(window);
            return window;
        }

        public MainWindow ShowLogin(string email=null, string companyId=null) {
            return ShowLogin(delegate (MainWindow window) {
                window.SetLoginParams(email, companyId);
            });
        }

        public MainWindow ShowLogin(User user) {
            return ShowLogin(delegate (MainWindow window) {
                window.Login(user);
            });
        }

        /// <summary>
        /// Offers to wipe local data when forced, or when Ctrl or Shift is held at the moment of
        /// the call. Returns true only if the user confirmed; the caller must then skip its own
        /// window opening, because this method signs out and queues login windows itself.
        /// </summary>
        public bool MaybeWipeDb(bool force = false, bool initializeSyncers = false) {
            if (force ||
                    (Keyboard.Modifiers & ModifierKeys.Control) > 0 ||
                    (Keyboard.Modifiers & ModifierKeys.Shift) > 0) {
                var wipeDbDialog = new WipeDbDialog();
                wipeDbDialog.ShowDialog();
                if (wipeDbDialog.DialogResult == true) {
                    // Users and the multi-account id are copied first, because DoSignOut clears
                    // Accounts.
                    var users = new List<User>(Accounts.Instance.Users);
                    var multiAccountId = Accounts.Instance.MultiAccountId;
                    DoSignOut(deleteDatabase: true, closeLoginWindows: true);
                    if (initializeSyncers) {
                        // At start no syncer exists yet, so DoSignOut found no database to wipe.
                        users.ForEach(user => WipeDatabase(user.UserId, null));
                        if (!InitializeSyncers()) {
                            // Initalize failed and showed an error dialog already; don't log back in.
                            return true;
                        }
                    }
                    // Queued so that login windows open after the dialog and sign-out have
                    // finished. Each former user is re-added and gets a login window set up for
                    // that user; with no former users one plain login window opens.
                    Dispatcher.InvokeAsync(() => {
                        if (users == null || !users.Any()) {
                            ShowLogin();
                        }
                        else {
                            foreach (User user in users) {
                                Accounts.AddAccount(user, multiAccountId);
                                ShowLogin(user);
                            }
                        }
                        return;
                    });
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tries in this order: a window of this user already showing the thread (focus the
        /// message), a window of the user with a mole open for that thread, then any window of the
        /// user (open the mole there), and finally a new window opened with the mole.
        /// GetSyncerForUserId throws if the user has no syncer.
        /// </summary>
        public void OpenChatMole(string userId, string threadId, string secretPath, string messageId) {
            var activeWindowOnThread = OpenWindows.LastOrDefault(
                    w => w.UserId == userId && w.ForegroundObjectId != null && w.ForegroundObjectId == threadId);
            if (activeWindowOnThread != null) {
                activeWindowOnThread.FocusMessage(messageId);
                User32.SetForegroundWindow(activeWindowOnThread.Handle);
            }
            else {
                var windowWithMole = OpenWindows.LastOrDefault(
                        w => w.UserId == userId && w.OpenMoleObjectIds.Contains(threadId)) ??
                        OpenWindows.LastOrDefault(
                        w => w.UserId == userId);
                if (windowWithMole != null) {
                    windowWithMole.OpenChatMole(threadId, messageId);
                    User32.SetForegroundWindow(windowWithMole.Handle);
                } else {
                    NewWindowForSyncer(
                            GetSyncerForUserId(userId),
                            threadId,
                            secretPath,
                            openSignalsBell: false,
                            openMole: true,
                            openCopyTemplateDialog: false);
                }
            }
        }

        /// <summary>
        /// Works like OpenChatMole but without moles: a window already on the thread is reused,
        /// otherwise a new window opens on the thread.
        /// </summary>
        public void OpenMessageWindow(string userId, string threadId, string secretPath, string messageId) {
            var activeWindowOnThread = OpenWindows.LastOrDefault(
                    w => w.UserId == userId && w.ForegroundObjectId != null && w.ForegroundObjectId == threadId);
            if (activeWindowOnThread != null) {
                activeWindowOnThread.FocusMessage(messageId);
                User32.SetForegroundWindow(activeWindowOnThread.Handle);
            }
            else {
                NewWindowForSyncer(GetSyncerForUserId(userId), threadId, secretPath, false, false, false, null);
            }
        }

        /// <summary>
        /// Builds and shows a MainWindow for the syncer at the default 1024x700 dp size; a null
        /// syncer gives a login window. Must run on the main thread.
        /// </summary>
        public MainWindow NewWindowForSyncer(
                Syncer syncer,
                string objectId = null,
                string secretPath = null,
                bool openSignalsBell = false,
                bool openMole = false,
                bool openCopyTemplateDialog = false,
                string openThreadSource = null) {
            Check.MainThread();
            var window = new MainWindow(
                    syncer,
                    objectId,
                    secretPath,
                    openSignalsBell,
                    openMole,
                    openCopyTemplateDialog,
                    openThreadSource);
            window.Size = Scaling.Dp2Px(new Size(1024, 700), window);
            NewWindow(window);
            return window;
        }

        /// <summary>
        /// Hooks the controller's handlers before Show, so events raised while showing are caught.
        /// These handlers save layout, offer a pending update after un-minimizing and track
        /// foreground time. Every MainWindow whose layout should be saved must pass through here.
        /// </summary>
        public void NewWindow(MainWindow window) {
            Check.MainThread();
            window.FormClosed += OnWindowClosed;
            window.ResizeEnd += SaveWindowState;
            window.WindowStateChanged += SaveWindowState;
            window.WindowStateChanged += ShowAppUpdate;
            window.Activated += OnWindowActivated;
            window.Show();
            User32.SetForegroundWindow(window.Handle);
        }

        /// <summary>
        /// Preview windows are not hooked to the controller's events, so their close, resize and
        /// activation are not tracked here.
        /// </summary>
        public void NewPdfPreviewWindow(PdfPreviewWindow window) {
            Check.MainThread();
            window.Show();
            User32.SetForegroundWindow(window.Handle);
        }

        /// <summary>
        /// Runs on the dispatcher, so it can be called from any thread. For an account with a
        /// syncer it focuses that account's newest window or opens one, showing signals when some
        /// are unseen. Otherwise it shows a login window, and stores the multi-account id only if
        /// none is stored yet.
        /// </summary>
        public void SwitchAccount(
                string userId,
                string email,
                string companyId,
                string multiAccountIdToSet) {
            Instance.Dispatcher.InvokeAsync(delegate {
                if (_syncers.ContainsKey(userId)) {
                    var syncer = _syncers[userId];
                    var window = OpenWindows.LastOrDefault(w => w.UserId == userId);
                    if (window == null) {
                        NewWindowForSyncer(
                                syncer,
                                objectId: null,
                                secretPath: null,
                                syncer.HasUnseenSignals(),
                                openMole: false,
                                openCopyTemplateDialog: false);
                    } else {
                        User32.SetForegroundWindow(window.Handle);
                        if (syncer.HasUnseenSignals()) {
                            window.OpenSignals();
                        }
                    }
                }
                else {
                    if (multiAccountIdToSet != null && Accounts.Instance.MultiAccountId == null) {
                        Accounts.Instance.SetMultiAccountId(multiAccountIdToSet);
                    }
                    ShowLogin(email, companyId);
                }
            });
        }

        /// <summary>
        /// Signs out every account. Windows are closed first so no sync callback reaches them,
        /// resource folders are read before ShutDownSyncers empties _syncers, and databases are
        /// wiped last, once their syncers are shut down.
        /// </summary>
        public void DoSignOut(bool deleteDatabase, bool closeLoginWindows) {
            Check.MainThread();
            // Login windows stay open unless closeLoginWindows is set.
            foreach (var window in OpenWindows) {
                if (window.Syncer != null || closeLoginWindows) {
                    window.Close();  // prevent sync callbacks after we delete all the things!
                }
            }
            _lastWindowUserId = null;
            Accounts.Instance.Clear();
            Accounts.DeleteLoginFile();

            var elementResourcesDirectories =
                    new List<Tuple<string, string>>();
            foreach (var pair in _syncers) {
                elementResourcesDirectories.Add(Tuple.Create(pair.Key, pair.Value.GetElementResourcesDirectory()));
            }
            ShutDownSyncers();
            Host.Instance.ClearProto();
            if (!Build.IsDevBuild()) {
                // Cookies are removed only in release builds.
                Cef.GetGlobalCookieManager().VisitAllCookies(new DeleteCookieVisitor());
            }
            if (deleteDatabase) {
                foreach (var tuple in elementResourcesDirectories) {
                    WipeDatabase(tuple.Item1, tuple.Item2);
                }
            }
        }

        /// <summary>
        /// Called from a non-main thread, so the dialog work is queued to the dispatcher. With more
        /// than one account the user chooses between all accounts and just this one; a cancelled
        /// dialog does nothing.
        /// </summary>
        public void SignOutPrompt(string userId, bool deleteDatabase) {
            Check.NotMainThread();
            Dispatcher.InvokeAsync(() => {
                if (Accounts.Instance.Users.Count > 1) {
                    var dialog = new SignOut();
                    if (dialog.ShowDialog() == true) {
                        if (dialog.AllAccounts == true) {
                            DoSignOut(deleteDatabase, true);
                            ShowLogin();
                        }
                        else {
                            DoSignOutAccount(userId, deleteDatabase);
                        }
                    }
                }
                else {
                    SignOut(deleteDatabase);
                }
            });
        }

        /// <summary>
        /// Signs out a single account. userId must have a syncer, or the _syncers lookups throw.
        /// Its linked-account data is fetched with clear set, and its resource folder read, before
        /// the syncer is shut down and removed.
        /// </summary>
        public void DoSignOutAccount(
                string userId,
                bool deleteDatabase) {
            Check.MainThread();

            foreach (var window in OpenWindows) {
                if (window.Syncer != null && window.Syncer.User.UserId == userId) {
                    window.Close();  // prevent sync callbacks after we delete all the things!
                }
            }
            Accounts.RemoveAccount(userId);
            var serializedLinkedAccountData = _syncers[userId].GetLinkedAccountInitializationData(true);
            var elementResourcesDirectory = _syncers[userId].GetElementResourcesDirectory();
            ShutDownSyncer(_syncers[userId]);
            _syncers.Remove(userId);

            if (_lastWindowUserId == userId) {
                _lastWindowUserId = null; // Don't open the default workspace page for this user ID.
            }
            // We clear the entire cookie store because Jaltetra does not use cookies, except for login.
            Cef.GetGlobalCookieManager().VisitAllCookies(new DeleteCookieVisitor());

            if (deleteDatabase) {
                WipeDatabase(userId, elementResourcesDirectory);
            }
            // Tells windows of the remaining accounts about the change; SyncerUpdateLinkedAccount
            // skips windows of this user, which were closed above.
            SyncerUpdateLinkedAccount(serializedLinkedAccountData, userId);
        }

        /// <summary>
        /// Deletes the resource folder only if the bridge reports that the database wipe succeeded.
        /// A null folder, as MaybeWipeDb passes, is skipped because Directory.Exists returns false
        /// for null; deletion errors are logged, not thrown.
        /// </summary>
        void WipeDatabase(string userId, string elementResourcesDirectory) {
            if (!ApplicationBridge.WipeDatabase(userId, Build.GetBaseDataPath())) {
                return;
            }
            try {
                if (Directory.Exists(elementResourcesDirectory)) {
                    Directory.Delete(elementResourcesDirectory, true);
                }
            } catch (Exception ex) {
                Logging.Exception(ex);
            }
        }

        /// <summary>
        /// Syncer callback; moves a full sign-out onto the main thread.
        /// </summary>
        public void SyncerSignOut(bool deleteDatabase) {
            Check.NotMainThread();
            Dispatcher.InvokeAsync(() => SignOut(deleteDatabase));
        }

        /// <summary>
        /// Signs out all accounts, closing login windows too, then opens one fresh login window.
        /// </summary>
        public void SignOut(bool deleteDatabase) {
            Check.MainThread();
            DoSignOut(deleteDatabase, closeLoginWindows: true);
            ShowLogin();
        }

        /// <summary>
        /// Opens the update dialog for a user request. If a check is already running the dialog
        /// just opens. Otherwise a check is queued before ShowDialog blocks, and its result reaches
        /// the open dialog through AppUpdate.Instance when it arrives.
        /// </summary>
        public void CheckForUpdates(System.Windows.Forms.Form fromWindow) {
            Check.MainThread();

            AppUpdate toast = new AppUpdate(fromWindow);
            if (_autoUpdateRunning) {
                toast.ShowDialog();
            } else {
                Dispatcher.InvokeAsync(async () => {
                    AppUpdateResult result = await CheckForUpdates();
                    if (AppUpdate.Instance != null) {
                        AppUpdate.Instance.Result = result;
                    }
                });
                toast.ShowDialog();
            }
        }

        /// <summary>
        /// Queued so that ExitThread runs on the main thread; ending the context raises
        /// ApplicationExit.
        /// </summary>
        public void Exit() {
            Dispatcher.InvokeAsync(ExitThread);
        }

        /// <summary>
        /// The flag is set and exit is requested in the same dispatcher step, so OnApplicationExit
        /// sees _restarting set. HandleSyncerInitError also uses this for its Retry choice.
        /// </summary>
        public void RestartForAutoUpdate() {
            Dispatcher.InvokeAsync(() =>
            {
                _restarting = true;
                Exit();
            });
        }

        /// <summary>
        /// Called while a window closes. If it is the last window and an update is ready, the app
        /// restarts into the new version, and SilentRestart makes the next launch skip window
        /// restore.
        /// </summary>
        public void UserClosingWindow() {
            Check.MainThread();
            if (OpenWindows.Count == 1 && _autoUpdateSuccess) {
                Settings.Default.SilentRestart = true;
                Settings.Default.Save();
                RestartForAutoUpdate();
            }
        }

        /// <summary>
        /// The syncer goes inactive only when no other window shows the same user. When this is the
        /// last open window, its user is kept for InitialWindow.
        /// </summary>
        public void WindowWillClose(MainWindow window) {
            if (window != null && window.Syncer != null) {
                var becomeInactive = true;
                foreach (var other in OpenWindows) {
                    if (other != window && other.UserId == window.UserId) {
                        becomeInactive = false;
                    }
                }
                if (becomeInactive) {
                    window.Syncer.BecomeInactive();
                }
                if (OpenWindows.Count == 1) {
                    _lastWindowUserId = window.UserId;
                }
            }
        }

        /// <summary>
        /// Brings the app forward, for example from the tray icon. Visible windows are raised; if
        /// there are none, minimized ones are restored. Queued links and files then open, reusing
        /// the first of those windows, and if nothing opened and no window existed a fresh initial
        /// window appears.
        /// </summary>
        public void Activate() {
            Dispatcher.InvokeAsync(() => {
                var openWindows = OpenWindows;
                var minimizedWindows = openWindows.Where(w => w.WindowState == FormWindowState.Minimized).ToList();
                var normalWindows = openWindows.Except(minimizedWindows).ToList();

                MainWindow focusOnWindow = null;
                if (normalWindows.Any()) {
                    normalWindows.ForEach(w => User32.SetForegroundWindow(w.Handle));
                    focusOnWindow = normalWindows[0];
                } else if (minimizedWindows.Any()) {
                    minimizedWindows.ForEach(w => User32.ShowWindow(w.Handle, 9));
                    if (focusOnWindow == null) {
                        focusOnWindow = minimizedWindows[0];
                    }
                }

                // NewImportWindows returns false only for an empty import list.
                if (!NewImportWindows(ClearFileImports(), focusOnWindow) && focusOnWindow == null) {
                    InitialWindow();
                }
            });
        }

        /// <summary>
        /// Opens the default window unless MaybeWipeDb takes over. Order of choice: the account of
        /// the last closed window, then the first syncer, then a login window.
        /// </summary>
        void InitialWindow(string objectId = null, string secretPath = null) {
            if (MaybeWipeDb()) {
                return;
            }
            if (_lastWindowUserId != null && _syncers.ContainsKey(_lastWindowUserId)) {
                NewWindowForSyncer(_syncers[_lastWindowUserId], objectId, secretPath, openSignalsBell: false, openMole: false, openCopyTemplateDialog: false);
            } else if (_syncers.Any()) {
                NewWindowForSyncer(_syncers.Values.First(), objectId, secretPath, openSignalsBell: false, openMole: false, openCopyTemplateDialog: false);
            } else {
                NewWindowForSyncer(null, objectId, secretPath, openSignalsBell: false, openMole: false, openCopyTemplateDialog: false);
            }
            // Used once; later calls fall back to the first syncer.
            _lastWindowUserId = null;
        }
        
        /// <summary>
        /// Throws KeyNotFoundException when the user has no syncer.
        /// </summary>
        public Syncer GetSyncerForUserId(string userId) {
            return _syncers[userId];
        }

        /// <summary>
        /// Calling this again for the same user keeps the existing syncer and returns Okay. If
        /// Initialize fails, a diagnostic upload is tried with a no-op callback and the syncer is
        /// not registered. On success its callbacks are wired to the controller before it is
        /// stored, and the tray icon is created or shown again.
        /// </summary>
        public ApplicationBridge.InitStatus InitializeSyncer(User user) {
            if (_syncers.ContainsKey(user.UserId)) {
                return ApplicationBridge.InitStatus.Okay;
            }

            Syncer syncer = new Syncer(user);
            ApplicationBridge.InitStatus status = syncer.Initialize();
            if (status != ApplicationBridge.InitStatus.Okay) {
                UploadDiagnostic(error => {});
                return status;
            }
            syncer.ToJsMessageDelegate += SyncerToJsMessage;
            syncer.SignOutDelegate += SyncerSignOut;
            syncer.NotificationDelegate += SyncerShowNotification;
            syncer.UpdateLinkedAccountDelegate += SyncerUpdateLinkedAccount;
            syncer.UpdateUnsavedChangesDelegate += SyncerUpdateUnsavedChanges;
            syncer.WarnDatabaseWriteErrorDelegate += SyncerHandleDatabaseWriteError;
            _syncers[user.UserId] = syncer;
            // The tray icon appears only while at least one account is stored.
            if (Accounts.Instance.Users.Any()) {
                if (_taskbarIcon == null) {
                    System.Windows.Controls.ContextMenu contextMenu = new System.Windows.Controls.ContextMenu();
                    // The tray menu holds only Exit; a left click on the icon runs
                    // ActivateCommand.
                    contextMenu.Items.Add(new System.Windows.Controls.MenuItem() { Header = Localization._("Exit Jaltetra"), Command = new ExitCommand() });
                    _taskbarIcon = new TaskbarIcon() {
                        Icon = Build.IsDevBuild() ? Desktop.Properties.Resources.DevIcon : Desktop.Properties.Resources.Icon,
                        ToolTipText = "Jaltetra",
                        ContextMenu = contextMenu,
                        LeftClickCommand = new ActivateCommand(),
                    };
                    // Created in code, the icon is never loaded into a window, so it is created here.
                    _taskbarIcon.ForceCreate(false);
                }
                else {
                    _taskbarIcon.Visibility = System.Windows.Visibility.Visible;
                }
            }
            return ApplicationBridge.InitStatus.Okay;
        }

        /// <summary>
        /// Rebuilds syncers from Accounts, shutting down all current ones first. It stops at the
        /// first failure, shuts down any that started, shows the error through
        /// HandleSyncerInitError and returns false. With no accounts it returns true and leaves
        /// _syncers empty.
        /// </summary>
        public bool InitializeSyncers() {
            ShutDownSyncers();
            foreach (User user in Accounts.Instance.Users) {
                var syncerStatus = InitializeSyncer(user);
                if (syncerStatus != ApplicationBridge.InitStatus.Okay) {
                    ShutDownSyncers();
                    HandleSyncerInitError(user, syncerStatus);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Detaches the delegates that InitializeSyncer attached, then shuts the syncer down;
        /// callers remove it from _syncers themselves.
        /// </summary>
        void ShutDownSyncer(Syncer syncer) {
            syncer.ToJsMessageDelegate -= SyncerToJsMessage;
            syncer.NotificationDelegate -= SyncerShowNotification;
            syncer.SignOutDelegate -= SyncerSignOut;
            syncer.UpdateLinkedAccountDelegate -= SyncerUpdateLinkedAccount;
            syncer.UpdateUnsavedChangesDelegate -= SyncerUpdateUnsavedChanges;
            syncer.WarnDatabaseWriteErrorDelegate -= SyncerHandleDatabaseWriteError;
            syncer.ShutDown();
        }

        /// <summary>
        /// The tray icon is hidden rather than disposed so that InitializeSyncer can show it again.
        /// </summary>
        void ShutDownSyncers() {
            if (_syncers.Count > 0) {
                foreach (Syncer syncer in _syncers.Values) {
                    ShutDownSyncer(syncer);
                }
                _syncers.Clear();
            }
            if (_taskbarIcon != null) {
                _taskbarIcon.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        /// <summary>
        /// Sends a window of one account the linked-account data of every other account. Needs at
        /// least two syncers and a window with a user; clear is false here, unlike in
        /// DoSignOutAccount.
        /// </summary>
        public void InitializeLinkedAccountData(MainWindow window) {
            if (_syncers.Count > 1 && window.UserId != null) {
                foreach (Syncer syncer in _syncers.Values) {
                    if (syncer.User.UserId != window.UserId) {
                        var serializedLinkedAccountData = syncer.GetLinkedAccountInitializationData(clear:false);
                        window.ToJsMessage(serializedLinkedAccountData, blocking: false);
                    }
                }
            }
        }

        /// <summary>
        /// Syncer-thread callback; forwards a base64 message to every window of that user on the
        /// main thread.
        /// </summary>
        void SyncerToJsMessage(string messagePbLiteBase64, string userId) {
            Check.NotMainThread();
            Dispatcher.InvokeAsync(() =>
            {
                foreach (var window in OpenWindows) {
                    if (window.UserId == userId) {
                        window.ToJsMessage(messagePbLiteBase64, blocking: false);
                    }
                }
            });
        }
        
        /// <summary>
        /// Shows a tray balloon for a new message unless the recipient is already looking at that
        /// object. A timeoutMs of zero or less passes a null timeout.
        /// </summary>
        void SyncerShowNotification(
                string objectId,
                string messageId,
                string title,
                string text,
                string pictureHash,
                string recipientId,
                int timeoutMs) {
            Check.NotMainThread();
            Dispatcher.InvokeAsync(() =>
            {
                // All four conditions must hold: only the foreground window of that recipient,
                // showing that very object, suppresses the balloon; a background window on the
                // same thread still gets one.
                foreach (var window in OpenWindows) {
                    if (window.ForegroundObjectId != null &&
                            window.ForegroundObjectId == objectId &&
                            window.UserId == recipientId &&
                            window.Handle == User32.GetForegroundWindow()) {
                        return;
                    }
                }

                var notificationBubble = new NotificationBubble {
                    ObjectId = objectId,
                    MessageId = messageId,
                    PictureHash = pictureHash,
                    RecipientId = recipientId,
                    NotificationTitle = { Text = title },
                    NotificationSnippet = { Text = text }
                };
                notificationBubble.Init();
                int? timeout = null;
                if (timeoutMs > 0) {
                    timeout = timeoutMs;
                }
                // No balloon is shown when the tray icon was never created.
                if (_taskbarIcon != null) {
                    _taskbarIcon.ShowCustomBalloon(notificationBubble, PopupAnimation.Fade, timeout);
                }
            });
        }

        /// <summary>
        /// Uses the same routing as SyncerToJsMessage, sending to windows of the given user on the
        /// main thread.
        /// </summary>
        public void SyncerUpdateUnsavedChanges(string messagePbLiteBase64, string userId) {
            Check.NotMainThread();
            Dispatcher.InvokeAsync(() =>
            {
                foreach (var window in OpenWindows) {
                    if (window.UserId == userId) {
                        window.ToJsMessage(messagePbLiteBase64, blocking: false);
                    }
                }
            });
        }

        /// <summary>
        /// Unlike the other relays, this goes to windows of every other user. It does not assert a
        /// thread, and DoSignOutAccount calls it from the main thread.
        /// </summary>
        public void SyncerUpdateLinkedAccount(string messagePbLiteBase64, string userId) {
            Dispatcher.InvokeAsync(() =>
            {
                foreach (var window in OpenWindows) {
                    // If it's a syncer-less window (in login view), it might not have a USERID.
                    if (window.UserId != null && window.UserId != userId) {
                        window.ToJsMessage(messagePbLiteBase64, blocking: false);
                    }
                }
            });
        }

        /// <summary>
        /// Closing the last window with no stored accounts ends the app; otherwise the remaining
        /// layout is saved.
        /// </summary>
        void OnWindowClosed(object sender, EventArgs e) {
            if (!Accounts.Instance.Users.Any() && OpenWindows.Count == 0) {
                ExitThread();
            } else {
                SaveWindowState();
            }
        }

        /// <summary>
        /// Any window activation resets the background clock and wakes all syncers, and closes a
        /// balloon for the thread now shown.
        /// </summary>
        void OnWindowActivated(object sender, EventArgs e) {
            _lastForegroundTime = DateTime.Now;
            EnterForeground(true);
            var window = sender as MainWindow;
            if (window != null && window.ForegroundObjectId != null) {
                DismissNotificationsFor(window.ForegroundObjectId);
            }
        }

        /// <summary>
        /// Timer-thread callback; the work has to run on the main thread.
        /// </summary>
        void UpdateBackgroundState(object source, ElapsedEventArgs e) {
            Dispatcher.InvokeAsync(UpdateBackgroundState);
        }

        /// <summary>
        /// Example: with the 5-minute grace period, 6 minutes since the last activation and no
        /// window of this process in front moves all syncers to the background. While the app is in
        /// front, each tick refreshes the timestamp.
        /// </summary>
        void UpdateBackgroundState() {
            Check.MainThread();
            if (!ApplicationIsActive()) {
                var minsSinceForeground = (DateTime.Now - _lastForegroundTime).TotalMinutes;
                if (minsSinceForeground > BackgroundGracePeriodMinutes) {
                    if (_syncers.Count > 0) {
                        EnterBackground();
                    }
                }
            }
            else {
                _lastForegroundTime = DateTime.Now;
                EnterForeground(true);
            }
        }

        void EnterForeground(bool updateInbox) {
            foreach (var syncer in _syncers.Values) {
                syncer.EnterForeground(updateInbox, false);
            }
        }

        void EnterBackground() {
            foreach (var syncer in _syncers.Values) {
                syncer.EnterBackground(false);
            }
        }

        /// <summary>
        /// True when the OS foreground window belongs to this process, which covers any of its
        /// windows, not only MainWindows.
        /// </summary>
        static bool ApplicationIsActive() {
            IntPtr activatedHandle = User32.GetForegroundWindow();
            if (activatedHandle != IntPtr.Zero) {
                int processId;
                User32.GetWindowThreadProcessId(activatedHandle, out processId);
                return processId == Process.GetCurrentProcess().Id;
            }
            return false;
        }

        /// <summary>
        /// Standard .NET settings migration: copies values from the previous version's user
        /// settings once, then clears UpgradeRequired. A corrupt old file falls back to defaults,
        /// but the flag is still cleared.
        /// </summary>
        static void UpgradeSettings() {
            if (Settings.Default.UpgradeRequired) {
                try {
                    Settings.Default.Upgrade();
                } catch (ConfigurationErrorsException) {
                    Logging.Error("Could not load previous settings, using default.");
                }
                Settings.Default.UpgradeRequired = false;
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// Runs once after the random startup delay. It sets up the repeating timer, then checks at
        /// once instead of waiting a full interval.
        /// </summary>
        void StartBackgroundCheckForUpdates(object source, ElapsedEventArgs e) {
            autoUpdateTimer = new System.Timers.Timer(_updateCheckIntervalMs);
            autoUpdateTimer.Elapsed += BackgroundCheckForUpdates;
            autoUpdateTimer.Enabled = true;
            BackgroundCheckForUpdates(null, null);
        }

        /// <summary>
        /// Timer-thread callback. Dispatcher.Invoke returns once DoBackgroundCheckForUpdates
        /// reaches its first await, because that method is async void.
        /// </summary>
        void BackgroundCheckForUpdates(object source, ElapsedEventArgs e) {
            Dispatcher.Invoke(DoBackgroundCheckForUpdates);
        }

        /// <summary>
        /// Routes a check result. An open update dialog receives it; otherwise, on success, the
        /// user is prompted, or the app restarts silently when no window is open.
        /// </summary>
        async void DoBackgroundCheckForUpdates() {
            Check.MainThread();
            AppUpdateResult result = await CheckForUpdates();
            if (AppUpdate.Instance != null) {
                AppUpdate.Instance.Result = result;
            } else if (result == AppUpdateResult.Success) {
                if (OpenWindows.Any()) {
                    var window = OpenWindows.FirstOrDefault(w => w.WindowState != FormWindowState.Minimized);
                    if (window == null) return; // Window will pop up soon if user minimized jaltetra while AutoUpdate is running.
                    // While any window has focus in editable content, the prompt is postponed by
                    // setting the timer to 5 minutes. Because DoCheckForUpdates then returns
                    // Success without a network call, the prompt is retried at that point.
                    foreach (var openWindow in OpenWindows) {
                        if (openWindow.FocusEditableContent) {
                            // Postpone check by 5 minutes
                            autoUpdateTimer.Stop();
                            autoUpdateTimer.Interval = _updateCheckDelayIntervalMs;
                            autoUpdateTimer.Start();
                            return;
                        }
                    }
                    // Return to normal check cycle
                    if (autoUpdateTimer.Interval < _updateCheckIntervalMs) {
                        // Returns to the 30-minute cycle after a postponement.
                        autoUpdateTimer.Stop();
                        autoUpdateTimer.Interval = _updateCheckIntervalMs;
                        autoUpdateTimer.Start();
                    }

                    if (AppUpdate.Instance == null) {
                        var toast = new AppUpdate(window);
                        toast.Result = AppUpdateResult.Success;
                        toast.Topmost = false;
                        toast.ShowDialog();
                    }
                } else {
                    // With no window to ask from, the app restarts straight away and the next
                    // launch skips window restore.
                    Settings.Default.SilentRestart = true;
                    Settings.Default.Save();
                    RestartForAutoUpdate();
                }
            }
        }

        /// <summary>
        /// Backup location one folder above the executable's folder, outside the per-version app
        /// folder.
        /// </summary>
        static string GetPersistentSettingsFilePath() {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) +
                    "\\..\\last.config";
        }

        /// <summary>
        /// Path of the per-user, roaming-and-local user.config file that Settings.Default reads and
        /// writes.
        /// </summary>
        static string GetCurrentSettingsFilePath() {
            System.Configuration.Configuration configFile =
                    ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
            return configFile.FilePath;
        }

        /// <summary>
        /// Copies the current user settings aside after an update is downloaded. Failures are only
        /// logged, and the update still counts as a success.
        /// </summary>
        static void BackUpSettingsBeforeUpdate() {
            var currentFilePath = GetCurrentSettingsFilePath();
            var persistentFilePath = GetPersistentSettingsFilePath();

            try {
                File.Copy(currentFilePath, persistentFilePath, overwrite:true);
            } catch (Exception ex) {
                Logging.Exception(ex);
                return;
            }

            Logging.Info("Copied settings file to " + persistentFilePath);
        }

        /// <summary>
        /// At startup, if a backup exists, copies it over the current user settings (creating the
        /// folder), deletes the backup and reloads Settings.Default. Each failing step logs and
        /// stops, so a backup whose copy failed stays for the next launch.
        /// </summary>
        static void RestoreSettingsAfterUpdate() {
            var currentFilePath = GetCurrentSettingsFilePath();
            var persistentFilePath = GetPersistentSettingsFilePath();

            if (!File.Exists(persistentFilePath)) {
                return;
            }

            try {
                Directory.CreateDirectory(Path.GetDirectoryName(currentFilePath));
            } catch (Exception ex) {
                Logging.Exception(ex);
                return;
            }

            try {
                File.Copy(persistentFilePath, currentFilePath, overwrite:true);
            } catch (Exception ex) {
                Logging.Exception(ex);
                return;
            }

            try {
                File.Delete(persistentFilePath);
            } catch (Exception ex) {
                Logging.Exception(ex);
                return;
            }

            // Reload picks up the copied file; Save then writes it back through the settings
            // provider.
            Settings.Default.Reload();
            Settings.Default.Save();
        }

        /// <summary>
        /// Wraps DoCheckForUpdates and records a success, so later checks and window closing know
        /// an update is ready.
        /// </summary>
        async Task<AppUpdateResult> CheckForUpdates() {
            Check.MainThread();
            AppUpdateResult result = await DoCheckForUpdates();
            if (result == AppUpdateResult.Success) {
                _autoUpdateSuccess = true;
            }
            Logging.Data($"UPDATE Check result: {result}");
            return result;
        }

        /// <summary>
        /// The order of the guards matters: dev builds never update, an update already downloaded
        /// is reported again without network work, and a check already running is not started
        /// twice. Possible results are UpToDate, Success and Error, plus Debug and Running from the
        /// guards.
        /// </summary>
        async Task<AppUpdateResult> DoCheckForUpdates() {
            if (AppUpdateDisabled) {
                return AppUpdateResult.Debug;
            }
            if (_autoUpdateSuccess) {
                Logging.Error("UPDATE Skipping network check, already updated.");
                return AppUpdateResult.Success;
            }
            if (_autoUpdateRunning) {
                return AppUpdateResult.Running;
            }

            _autoUpdateRunning = true;
            try {
                // The UpdateManager property builds a new manager on each access; using disposes
                // it after this check.
                using (UpdateManager manager = UpdateManager) {
                    try {
                        var entry = await manager.UpdateApp();
                        // UpdateApp returns null when no newer release was applied.
                        if (entry == null) {
                            return AppUpdateResult.UpToDate;
                        }
                        BackUpSettingsBeforeUpdate();
                        return AppUpdateResult.Success;
                    } catch (Exception ex) {
                        Logging.Error("UPDATE Error checking for updates: " + ex);
                        return AppUpdateResult.Error;
                    }
                }
            } catch (Exception ex) {
                Logging.Exception(new NonFatalSquirrelException(ex));
                return AppUpdateResult.Error;
            } finally {
                // Cleared on every path, including early returns and errors.
                _autoUpdateRunning = false;
            }
        }

        /// <summary>
        /// Relays a handler script to the other windows of the same user; invokedIn itself is
        /// skipped.
        /// </summary>
        public void UpdateFromHandler(string js, MainWindow invokedIn) {
            foreach (var window in OpenWindows) {
                if (window != invokedIn && window.UserId == invokedIn.UserId) {
                    window.UpdateFromHandler(js);
                }
            }
        }

        /// <summary>
        /// When a window comes back from being minimized and an update is waiting, shows the prompt
        /// that DoBackgroundCheckForUpdates skipped while all windows were minimized.
        /// </summary>
        void ShowAppUpdate(object source, MainWindow.WindowStateChangedEventArgs e) {
            if (e.PreviousState == FormWindowState.Minimized && _autoUpdateSuccess && AppUpdate.Instance == null) {
                var toast = new AppUpdate(e.Form);
                toast.Result = AppUpdateResult.Success;
                toast.Topmost = false;
                toast.ShowDialog();
            }
        }

        /// <summary>
        /// Event adapter for resize and state-change events.
        /// </summary>
        void SaveWindowState(object source, EventArgs e) {
            SaveWindowState();
        }

        /// <summary>
        /// Rebuilds the saved layout from scratch on every call. With no syncers an empty layout is
        /// saved, so the next launch restores nothing. Positions are stored in device-independent
        /// units so they convert again for the display at restore time.
        /// </summary>
        public void SaveWindowState() {
            var saveState = new WindowState();
            if (_syncers.Count > 0) {
                foreach (var syncerWindow in OpenWindows) {
                    // Get windowplacement
                    User32.WINDOWPLACEMENT wp = new User32.WINDOWPLACEMENT();
                    // GetWindowPlacement needs length set to the size of the struct beforehand.
                    wp.length = (uint)Marshal.SizeOf(wp);
                    User32.GetWindowPlacement(syncerWindow.Handle, out wp);
                    // Records whether a minimized window would come back maximized.
                    bool restoreToMaximized = ((User32.WindowPlacementFlag) wp.flags).HasFlag(User32.WindowPlacementFlag.WPF_RESTORETOMAXIMIZED);

                    // If we are in normal state, persist current location and size.
                    // If we are not in normal state, persist normal state's location and size.
                    var location = syncerWindow.WindowState == FormWindowState.Normal
                        ? syncerWindow.Location
                        : syncerWindow.RestoreBounds.Location;
                    var size = syncerWindow.WindowState == FormWindowState.Normal
                        ? syncerWindow.Size
                        : syncerWindow.RestoreBounds.Size;

                    saveState.OpenWindows.Add(new WindowState.OpenWindow {
                        State = syncerWindow.WindowState,
                        RestoreToMaximized = restoreToMaximized,
                        Location = Scaling.Px2Dp(location, syncerWindow),
                        Size = Scaling.Px2Dp(size, syncerWindow),
                        ObjectId = syncerWindow.ForegroundObjectId,
                        UserId = syncerWindow.UserId
                    });
                }
            }
            Settings.Default.WindowState = saveState;
            Settings.Default.Save();
        }

        /// <summary>
        /// Closes the current balloon only if it belongs to objectId; other balloons stay.
        /// </summary>
        public void DismissNotificationsFor(string objectId) {
            if (_taskbarIcon != null && _taskbarIcon.CustomBalloon != null) {
                var balloon = _taskbarIcon.CustomBalloon.Child as NotificationBubble;
                if (balloon != null && balloon.ObjectId == objectId) {
                    _taskbarIcon.CloseBalloon();
                }
            }
        }

        /// <summary>
        /// In installed builds, jump list tasks launch through Squirrel's Update.exe, which sits
        /// one folder up. Throws if it is missing; InitJumpList catches that.
        /// </summary>
        static string GetApplicationPath() {
            var target = Assembly.GetExecutingAssembly().Location;
            if (Build.IsDevBuild()) {
                return target;
            }
            // Target includes ..\app-x.y.z\, but Update.exe is at ..\Update.exe
            string updateAppPath = Path.Combine(Path.GetDirectoryName(target), @"..\Update.exe");

            var updateApp = new FileInfo(updateAppPath);
            if (!updateApp.Exists) {
                throw new Exception("Update.exe not found at: " + updateAppPath);
            }
            return updateApp.FullName;
        }

        /// <summary>
        /// Example: a link for object abc gives "--processStart &lt;exe&gt; -a
        /// &lt;scheme&gt;://abc" in installed builds, and just the link in dev builds.
        /// </summary>
        static string GetApplicationArguments(string url) {
            // Update.exe invokes Jaltetra.exe with the final "--processStart Jaltetra.exe" arguments.
            if (!Build.IsDevBuild()) {
                return "--processStart Jaltetra.exe -a " + url;
            }
            return url;
        }

        /// <summary>
        /// Jump list errors are logged as non-fatal, so startup and recents updates never fail
        /// because of them.
        /// </summary>
        void InitJumpList() {
            try {
                DoInitJumpList();
            } catch (Exception ex) {
                Logging.Exception(new NonFatalJumpListException(ex));
            }
        }

        /// <summary>
        /// Rebuilds the Windows jump list from Settings.Default.Recent, which stores
        /// "objectId,title" strings oldest first; reading it in reverse puts the newest first.
        /// </summary>
        void DoInitJumpList() {
            if (Settings.Default.Recent == null) {
                Settings.Default.Recent = new List<string>();
                Settings.Default.Save();
            }
            var appPath = GetApplicationPath();
            JumpList jumpList = new JumpList();
            bool clearPropertiesNotJumpItems = false;
            foreach (string recent in Settings.Default.Recent.AsEnumerable().Reverse()) {
                // One bad entry discards the whole list.
                if (recent == null) {
                    clearPropertiesNotJumpItems = true;
                    break;
                }
                // Splits into at most two parts, so commas inside the title stay: "id,A, B" gives
                // "id" and "A, B".
                var objectIdTitlePair = recent.Split(new[]{','}, 2);
                if (objectIdTitlePair.Length != 2) {
                    clearPropertiesNotJumpItems = true;
                    break;
                }
                string objectId = objectIdTitlePair[0];
                string title = objectIdTitlePair[1];

                JumpTask jumpTask = new JumpTask {
                    Title = title,
                    Arguments = GetApplicationArguments($"jaltetra://{objectId}"),
                    CustomCategory = Localization._("Recent"),
                    IconResourcePath = Assembly.GetExecutingAssembly().Location,
                    ApplicationPath = appPath
                };
                jumpList.JumpItems.Add(jumpTask);
            }

            if (clearPropertiesNotJumpItems) {
                Logging.Error("Corrupt recents list detected, clearing.");
                Settings.Default.Recent.Clear();
                Settings.Default.Save();
                jumpList.JumpItems.Clear();
            }

            jumpList.ShowFrequentCategory = true;
            jumpList.ShowRecentCategory = true;
            jumpList.JumpItemsRejected += JumpList_JumpItemsRejected;
            JumpList.SetJumpList(System.Windows.Application.Current, jumpList);
        }

        /// <summary>
        /// Windows can reject jump list items. Their object ids are read back from each task's
        /// arguments and removed from Recent, then the list is rebuilt.
        /// </summary>
        void JumpList_JumpItemsRejected(object sender, JumpItemsRejectedEventArgs e) {
            // We maintain our own list, so rejected items are removed from it.
            var objectIdsToDelete = new HashSet<string>();
            foreach (JumpItem item in e.RejectedItems) {
                if (item.GetType() != typeof(JumpTask)) {
                    Logging.Error("Unexpected item: " + item);
                    Settings.Default.Recent.Clear();
                    Settings.Default.Save();
                    break;
                }
                var task = (JumpTask) item;
                // Arguments has the dumb "C:\Example\Path\To.exe -a <pwned>" formatting.
                var pwnedArgument = task.Arguments.Split().Last();
                // The last space-separated token is the link; any task whose link does not start
                // with the app scheme clears the whole list.
                if (!pwnedArgument.StartsWith("jaltetra://")) {
                    Logging.Error("Invalid arguments: " + pwnedArgument);
                    Settings.Default.Recent.Clear();
                    Settings.Default.Save();
                    break;
                }
                // What follows the scheme prefix is the object id, in the same form DoInitJumpList
                // wrote.
                var objectId = pwnedArgument.Substring("jaltetra://".Length);
                objectIdsToDelete.Add(objectId);
            }

            // Keeps the existing order and drops every entry whose id was rejected; after a clear
            // above, this leaves an empty list.
            var recentsToKeep = new List<string>();
            foreach (string recent in Settings.Default.Recent) {
                var objectIdTitlePair = recent.Split(new[]{','}, 2);
                var objectId = objectIdTitlePair[0];
                if (!objectIdsToDelete.Contains(objectId)) {
                    recentsToKeep.Add(recent);
                }
            }

            Settings.Default.Recent = recentsToKeep;
            Settings.Default.Save();
            InitJumpList();
        }

        /// <summary>
        /// Records a thread as the most recent item. Null ids or titles and non-thread ids are
        /// ignored.
        /// </summary>
        public void SetForegroundObject(string id, string title) {
            if (id == null || title == null || Ids.GetType(id) != Ids.THREAD) {
                return;
            }
            var idsToKeep = new List<string>();
            foreach (string recent in Settings.Default.Recent) {
                var objectIdTitlePair = recent.Split(new[]{','}, 2);
                var objectId = objectIdTitlePair[0];
                if (id != objectId) {
                    idsToKeep.Add(recent);
                }
            }
            // Moves the thread to the end (newest) and keeps the last five. Example: A,B,C,D,E
            // plus F gives B,C,D,E,F; revisiting C instead gives A,B,D,E,C.
            idsToKeep.Add($"{id},{title}");
            Settings.Default.Recent = idsToKeep.AsEnumerable().Reverse().Take(MaxRecentItems).Reverse().ToList();
            Settings.Default.Save();
            InitJumpList();
        }

        /// <summary>
        /// Startup step queued by the constructor once syncers exist.
        /// </summary>
        void RestoreWindowState() {
            // After a silent restart for an update, saved windows and pending imports are not
            // opened, and the flag is reset for the next launch.
            if (Settings.Default.SilentRestart) {
                Settings.Default.SilentRestart = false;
                Settings.Default.Save();
                return;
            }

            var numWindowsRestored = 0;
            var maxRestoreWindows = 8;
            if (_syncers.Count > 0) {
                var state = Settings.Default.WindowState;
                if (state != null) {
                    // Only the last eight saved windows reopen: with 11 saved, i starts at 3 and
                    // covers indices 3 to 10.
                    for (var i = Math.Max(0, state.OpenWindows.Count - maxRestoreWindows); i < state.OpenWindows.Count; i++) {
                        var openWindow = state.OpenWindows[i];
                        // Login windows (no user) and users without a syncer are skipped.
                        if (openWindow.UserId == null) {
                            continue;
                        }
                        if (!_syncers.ContainsKey(openWindow.UserId)) {
                            Logging.Error("No syncer for user ID " + openWindow.UserId + " despite window.");
                            continue;
                        }
                        var syncer = _syncers[openWindow.UserId];
                        // StartPosition is Manual so that the saved location is used as given.
                        var window = new MainWindow(syncer, openWindow.ObjectId, secretPath: null, openSignalsOnLoad: false, openMoleOnLoad: false, openCopyTemplateDialogOnLoad: false, null) {
                            WindowState = openWindow.State,
                            StartPosition = FormStartPosition.Manual
                        };
                        // Saved dp values become pixels for this window's display scale.
                        var location = Scaling.Dp2Px(openWindow.Location, window);
                        var size = Scaling.Dp2Px(openWindow.Size, window);
                        // It seems as though some Windows 8.1 machines will not restore a maximized form if
                        // we set the size before we set the windows state. This is a terrible workaround, but
                        // should prevent cases where a form is left in a non-maximized state.
                        if (window.WindowState == FormWindowState.Normal) {
                            window.Location = location;
                            window.Size = size;
                        } else {
                            window.BeginInvoke((MethodInvoker)(() => {
                                window.Location = location;
                                window.Size = size;
                            }));
                        }
                        // Sets the restore-to-maximized flag once the window exists, so
                        // un-minimizing it later maximizes it.
                        if (openWindow.RestoreToMaximized) {
                            window.BeginInvoke((MethodInvoker)(() => {
                                User32.WINDOWPLACEMENT wp = new User32.WINDOWPLACEMENT();
                                wp.length = (uint)Marshal.SizeOf(wp);
                                User32.GetWindowPlacement(window.Handle, out wp);
                                wp.flags = wp.flags | (uint) User32.WindowPlacementFlag.WPF_RESTORETOMAXIMIZED;
                                User32.SetWindowPlacement(window.Handle, ref wp);
                            }));
                        }
                        numWindowsRestored++;
                        NewWindow(window);
                    }
                }
            }
            // Pending links and files open next; if none did and no window was restored, the
            // default window opens.
            if (!NewImportWindows(ClearFileImports()) && numWindowsRestored == 0) {
                InitialWindow();
            }
        }

        /// <summary>
        /// Closes every window and explains the failure. A locked database offers Retry, which
        /// restarts the app, or Cancel, which signs out and keeps data. The corruption-type
        /// statuses offer a clear: OK signs out and wipes the database, Cancel signs out and keeps
        /// it.
        /// </summary>
        public void HandleSyncerInitError(User user, ApplicationBridge.InitStatus status) {
            // Callers pass only failure statuses.
            Check.True(status != ApplicationBridge.InitStatus.Okay);
            foreach (var window in OpenWindows) {
                window.Close();
            }
            var title = Localization._("Critical Error");
            switch (status) {
                case ApplicationBridge.InitStatus.DBLocked: {
                    var err = Localization._("We could not load your documents because another program has locked your Jaltetra database. Please close any other programs which might have access to your database file, and then retry.");
                    err += "\n\n";
                    err += Localization._("Restarting your computer will likely fix this problem.");
                    var res = MessageBox.Show(err, title, MessageBoxButtons.RetryCancel, MessageBoxIcon.Error);
                    if (res == DialogResult.Retry) {
                        RestartForAutoUpdate();
                    } else {
                        SignOut(false);
                    }
                    break;
                }
                case ApplicationBridge.InitStatus.ApplyMigrationFailed:
                case ApplicationBridge.InitStatus.DBCorrupt:
                case ApplicationBridge.InitStatus.LoadSaltFailed:
                case ApplicationBridge.InitStatus.MigrationFailed: {
                    var err = Localization._("We could not load your documents because your Jaltetra database has become corrupted. Would you like to try clearing your database?");
                    err += "\n\n";
                    err += Localization._("Don't worry, all the documents and messages you've already saved to the cloud will be safe, and will be synced back to this computer once the problem is resolved.");
                    var res = MessageBox.Show(err, title, MessageBoxButtons.OKCancel, MessageBoxIcon.Error);
                    SignOut(res == DialogResult.OK);
                    break;
                }
                default:
                    return;
            }
        }

        /// <summary>
        /// Called from a syncer thread. Interlocked.Exchange returns the old value, so only the
        /// first caller sees 0 and shows the dialog, while later and concurrent callers return at
        /// once. The dialog blocks that syncer thread until dismissed, then the app exits.
        /// </summary>
        public void SyncerHandleDatabaseWriteError() {
            Check.NotMainThread();

            if (Interlocked.Exchange(ref _hasShownWriteErrorDialog, 1) == 1) {
                return;
            }

            var title = Localization._("Critical Error");
            var err = Localization._("We could not write the latest changes to the database. Please quit the app and contact support@jaltetra.com if this error persists.");
            MessageBox.Show(err, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            Exit();
        }

        /// <summary>
        /// Handles Squirrel's install, update and uninstall hook launches; Main runs it before the
        /// single-instance check. Dev builds skip it.
        /// </summary>
        static void HandleAppUpdateEvents() {
            if (AppUpdateDisabled) {
                return;
            }

            using (UpdateManager manager = UpdateManager) {
                // Note, in most of these scenarios, the app exits after this method finishes!
                SquirrelAwareApp.HandleEvents(
                        onInitialInstall: (v) => {
                            // Created in "current" folder, but we need to fix up the install folder:
                            manager.CreateShortcutForThisExe();
                        },
                        onAppUpdate: (v) => {
                            // Created in "install" folder, but we need to update the install folder:
                            manager.CreateShortcutForThisExe();
                            // If the top-level executable is missing, moves the new version's
                            // execution stub up to the install root under the exe's name. Example:
                            // version 1.2.3 looks in app-1.2.3 for <name>_ExecutionStub.exe.
                            var exeName = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
                            var baseDirectory = manager.RootAppDirectory;
                            var finalExecutablePath = Path.Combine(baseDirectory, (exeName + ".exe"));
                            if (!File.Exists(finalExecutablePath)) {
                                var newVersionDirectory = Path.Combine(baseDirectory, (@"app-" + v.Major + "." + v.Minor + "." + v.Build));
                                if (Directory.Exists(newVersionDirectory)) {
                                    var executionStubPath = Path.Combine(newVersionDirectory, (exeName + @"_ExecutionStub.exe"));
                                    if (File.Exists(executionStubPath)) {
                                        File.Move(executionStubPath, finalExecutablePath);
                                    }
                                }
                            }
                        },
                        onAppUninstall: (v) => {
                            try {
                                manager.RemoveShortcutForThisExe();
                            } catch (Exception ex) {
                                Logging.Error($"Could not remove shortcuts, is this a debug build? {ex}");
                            }
                            Registry.RemoveProgId();
                            // Tells running instances to exit, then waits 5 seconds before
                            // deleting the data folder they use.
                            User32.PostMessage(
                                    hWnd: (IntPtr) User32.HWND_BROADCAST,
                                    Win32.WM_EXIT_JALTETRA,
                                    wParam: IntPtr.Zero,
                                    lParam: IntPtr.Zero);
                            Thread.Sleep(5000);
                            DeleteBaseDataPath();
                        });
            }
        }

        /// <summary>
        /// Runs the async delete on a thread-pool task and blocks until it finishes, since the
        /// Squirrel hook is synchronous.
        /// </summary>
        static void DeleteBaseDataPath() {
            Task.Run(async () => {
                await SquirrelUtility.DeleteDirectoryWithFallbackToNextReboot(Build.GetBaseDataPath());
            }).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Logs the outcome and then passes the error to _callback; a null or empty error counts as
        /// success. DiagnosticTime is recorded first, which makes Main enable logging on launches
        /// within the next ten minutes. Fails early without an auth token or when the bridge
        /// produces no report.
        /// </summary>
        public static void UploadDiagnostic(Action<string> _callback) {
            Action<string> callback = delegate(string error) {
                if (!string.IsNullOrEmpty(error)) {
                    Logging.Error($"Could not upload diagnostic report: {error}");
                }
                else {
                    Logging.Info("Diagnostic report uploaded.");
                }
                _callback(error);
            };
            var arbitraryUser = Accounts.ArbitraryUser;
            if (arbitraryUser == null || arbitraryUser.AuthToken == null) {
                callback("Invalid auth token");
                return;
            }

            Settings.Default.DiagnosticTime = DateTime.Now;
            Settings.Default.Save();
            var diagnostic = ApplicationBridge.GenerateDiagnostic();
            if (string.IsNullOrEmpty(diagnostic)) {
                callback("Could not generate diagnostic report.");
                return;
            }
            Api.UploadDiagnostic(arbitraryUser.AuthToken, diagnostic, callback);
        }

        /// <summary>
        /// Update feed URL for the running version: WebBaseUrl/downloads/updater/&lt;version&gt;.
        /// </summary>
        static string UpdateUrl() {
            var basePath = Host.WebBaseUrl;
            var versionPath = Build.GetVersion();
            return $"{basePath}/downloads/updater/{versionPath}";
        }

        /// <summary>
        /// Builds a new UpdateManager on each access; callers own it and dispose it. Headers tell
        /// the update server about employee or tester accounts and list the signed-in user ids,
        /// comma-separated.
        /// </summary>
        static UpdateManager UpdateManager {
            get {
                var isEmployee = Accounts.IsLoggedIn() && Accounts.HasEmployeeAccount();
                var isTrustedTester = Accounts.IsLoggedIn() && Accounts.HasTesterAccount();
                var userIds = Accounts.Instance.Users.Select(u => u.UserId);
                var webClient = IoUtils.CreateWebClient();
                if (isEmployee) {
                    webClient.Headers["X-Jaltetra-Employee"] = "1";
                }
                if (isTrustedTester) {
                    webClient.Headers["X-Jaltetra-Trusted-Tester"] = "1";
                }
                if (userIds.Any()) {
                    webClient.Headers["X-Jaltetra-Users"] = string.Join(",", userIds);
                }
                return new UpdateManager(UpdateUrl(), null, null, new FileDownloader(webClient));
            }
        }

        /// <summary>
        /// Startup order: optional console, logging, Squirrel hooks, queuing command-line
        /// arguments, then the single-instance check. Only the first instance goes on to create the
        /// controller and run the message loop.
        /// </summary>
        [STAThread]
        static void Main() {
            if (Settings.Default.ShowConsole) {
                Kernel32.AllocConsole();
            }

            // Example: a report uploaded 3 minutes ago gives 3 < 10, so logging is on for this
            // launch.
            var showDebugLogging = DateTime.Now.Subtract(
                    Settings.Default.DiagnosticTime).TotalMinutes < 10;
            if (Build.IsDevBuild() || showDebugLogging) {
                ApplicationBridge.InitializeLogging();
                if (showDebugLogging) {
                    Logging.Warn("Enabling logging due to recent diagnostic report.");
                }
            }

            HandleAppUpdateEvents();
            // Arguments are written to the shared import file before the instance check, so a
            // second launch hands them to the running instance; Squirrel's first-run flag is
            // dropped.
            AddFileImports(Environment.GetCommandLineArgs().Skip(1).Where(s => s != "--squirrel-firstrun").ToArray());

            // A process that creates the mutex owns it, and WaitOne(0) succeeds. If another
            // instance holds it, the wait fails at once, and this process broadcasts an activate
            // message and quits, leaving its queued imports for the running instance.
            Mutex singleInstanceMutex = new Mutex(initiallyOwned: true, name: MutexName(""));
            if (!singleInstanceMutex.WaitOne(TimeSpan.Zero, exitContext: true)) {
                User32.PostMessage(
                        hWnd: (IntPtr) User32.HWND_BROADCAST,
                        Win32.WM_ACTIVATE_JALTETRA,
                        wParam: IntPtr.Zero,
                        lParam: IntPtr.Zero);
                return;
            }
            Application.EnableVisualStyles();
            Check.SetMainThread();
            ApplicationBridge.SetMainThread();
            // Loads translations on a background thread so that later Localization calls find them
            // ready.
            Task.Run(() => Localization.Translations.Value);
            DeviceVersion.Init(
                    Build.GetVersion(),
                    Build.GetBuildNumber(),
                    Environment.OSVersion.Version.ToString(),
                    Build.GetMakeAndModel());

            Registry.UpdateRegistry();

            // Instance is set before Run so that commands and dispatcher callbacks can find it.
            Instance = new ApplicationController(singleInstanceMutex);
            Application.Run(Instance);
        }

        /// <summary>
        /// Import queue file named Flags beside the executable, holding one path or link per line.
        /// </summary>
        static string FileImportsName() {
            return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Flags");
        }

        /// <summary>
        /// Appends to the queue under a cross-process mutex, so a new launch writing it and the
        /// running instance reading it take turns. Waits up to 5 seconds and drops the imports if
        /// the lock is not obtained.
        /// </summary>
        static void AddFileImports(string[] filePaths) {
            if (!filePaths.Any()) {
                return;
            }
            Logging.Info("IMPORT: Storing files for import: " + string.Join(", ", filePaths.Select(s => $"\"{s}\"")));

            Mutex editMutex = new Mutex(initiallyOwned: false, name: MutexName("_Import"));
            if (editMutex.WaitOne(TimeSpan.FromSeconds(5), exitContext: true)) {
                try {
                    FileInfo existing = new FileInfo(FileImportsName());
                    if (existing.Exists) {
                        // Existing entries come first, so arrival order is kept.
                        filePaths = File.ReadAllLines(existing.FullName).ToList().Concat(filePaths).ToArray();
                    }
                    File.WriteAllLines(FileImportsName(), filePaths);
                } catch (Exception ex) {
                    Logging.Exception(ex);
                } finally {
                    editMutex.ReleaseMutex();
                }
            } else {
                Logging.Error("Could not acquire import lock, skipping file import.");
            }
            editMutex.Dispose();
        }

        /// <summary>
        /// Takes and deletes the queued entries under the same mutex and returns at most the first
        /// five. With 7 queued, 5 are returned and the other 2 are discarded along with the file.
        /// </summary>
        static string[] ClearFileImports() {
            string[] filePaths = new string[0];
            Mutex editMutex = new Mutex(initiallyOwned: false, name: MutexName("_Import"));
            if (editMutex.WaitOne(TimeSpan.FromSeconds(5), exitContext: true)) {
                try {
                    FileInfo existing = new FileInfo(FileImportsName());
                    if (existing.Exists) {
                        filePaths = File.ReadAllLines(existing.FullName);
                        existing.Delete();
                    }
                } catch (Exception ex) {
                    // A read failure yields an empty list.
                    filePaths = new string[0];
                    Logging.Exception(ex);
                } finally {
                    editMutex.ReleaseMutex();
                }
            } else {
                Logging.Error("Could not acquire import lock, skipping file import.");
            }
            editMutex.Dispose();
            if (filePaths.Any()) {
                Logging.Info("IMPORT: Retrieved files for import: " + string.Join(", ", filePaths.Select(s => $"\"{s}\"")));
            }
            return filePaths.Take(5).ToArray();
        }

        /// <summary>
        /// The name covers machine, OS user, entry assembly and whether this is a dev build, so dev
        /// and release builds get separate mutexes; the suffix tells the import lock apart from the
        /// instance lock.
        /// </summary>
        static string MutexName(string suffix) {
            var name = Assembly.GetEntryAssembly().GetName().Name;
            var tag = suffix ?? "";
            return $"{Environment.MachineName}_{Environment.UserName}_{Path.GetFileName(name)}_{Build.IsDevBuild()}{tag}";
        }

        /// <summary>
        /// File extensions, in lower case with a leading dot.
        /// </summary>
        internal static readonly string[] ImportFileExtensions = {
            ".csv",
            ".doc",
            ".docx",
            ".odf",
            ".ods",
            ".odt",
            ".pdf",
            ".htm",
            ".html",
            ".rtf",
            ".txt",
            ".xls",
            ".xlsx",
            ".pptx",
        };

        /// <summary>
        /// Sets up a login window before it is sized and shown.
        /// </summary>
        delegate void ShowLoginDelegate(MainWindow window);

        /// <summary>
        /// Tray left-click command; it can always run, so CanExecuteChanged never needs to fire.
        /// </summary>
        class ActivateCommand : ICommand {
            public bool CanExecute(object parameter) => true;

            public void Execute(object parameter) {
                Instance.Activate();
            }

            public event EventHandler CanExecuteChanged { add { } remove { } }
        }

        /// <summary>
        /// Tray menu Exit: hides the context menu, then queues the exit on the dispatcher.
        /// </summary>
        class ExitCommand : ICommand {
            public bool CanExecute(object parameter) => true;

            public void Execute(object parameter) {
                Instance._taskbarIcon.ContextMenu.Visibility = Visibility.Hidden;
                Instance.Exit();
            }

            public event EventHandler CanExecuteChanged { add { } remove { } }
        }
    }
}
