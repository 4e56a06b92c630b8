// Stand-in for the native sync core's application bridge: logging, diagnostics, and one user's database folder, with no sync engine behind it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace Desktop
{
    /// <summary>
    /// One bridge per signed-in user. The user's database is the folder &lt;basePath&gt;/&lt;userId&gt;/,
    /// created by Initialize and deleted by WipeDatabase. Elements live under its "elements"
    /// folder.
    ///
    /// URL layout served from that folder: an Elements URL is
    /// https://&lt;elements host&gt;/&lt;element_config_id&gt;/&lt;version&gt;/&lt;path&gt; (a file under
    /// elements/&lt;element_config_id&gt;/&lt;version&gt;/), and a frame is
    /// https://&lt;elements host&gt;/-/frame?element_config_id=…&amp;version=… (the page from GetElementFrame).
    /// </summary>
    public class ApplicationBridge
    {
        public enum InitStatus
        {
            Okay,
            DBLocked,
            ApplyMigrationFailed,
            DBCorrupt,
            LoadSaltFailed,
            MigrationFailed,
        }

        public delegate void Notification(string objectId, string messageId, string title, string text, string pictureHash, string recipientId, int timeoutMs);
        public delegate void ToJsMessage(string messageBase64, string userId);
        public delegate void SignOut(bool deleteDatabase);
        public delegate void UpdateLinkedAccount(string messageBase64, string userId);
        public delegate void UpdateUnsavedChanges(string messageBase64, string userId);
        public delegate void WarnDatabaseWriteError();

        public Notification NotificationDelegate;
        public ToJsMessage ToJsMessageDelegate;
        public SignOut SignOutDelegate;
        public UpdateLinkedAccount UpdateLinkedAccountDelegate;
        public UpdateUnsavedChanges UpdateUnsavedChangesDelegate;
        public WarnDatabaseWriteError WarnDatabaseWriteErrorDelegate;

        private static readonly object LogLock = new object();
        private static string _logPath;
        private static int _mainThreadId = -1;

        private string _userId;
        private string _databasePath;
        private byte[] _hostData;

        /// <summary>
        /// Writes nothing until InitializeLogging has run. Each call appends one line to log.txt
        /// and writes it to standard output: "timestamp [thread] LEVEL file:line function message".
        /// </summary>
        internal static void Log(Logging.Level level, string filePath, int lineNumber, string functionName, string message)
        {
            lock (LogLock)
            {
                if (_logPath == null)
                {
                    return;
                }
                var thread = Thread.CurrentThread.ManagedThreadId;
                var threadName = thread == _mainThreadId ? "main" : thread.ToString();
                var file = (filePath ?? "").Split('/', '\\');
                var line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2} {3}:{4} {5} {6}{7}",
                    DateTime.Now, threadName, level.ToString().ToUpperInvariant(), file[file.Length - 1],
                    lineNumber, functionName, message, Environment.NewLine);
                // Shown on the console that Settings.Default.ShowConsole opens.
                Console.Write(line);
                try
                {
                    File.AppendAllText(_logPath, line);
                }
                catch (IOException)
                {
                    // A log line that cannot be written is dropped rather than failing the caller.
                }
            }
        }

        public static void InitializeLogging()
        {
            lock (LogLock)
            {
                _logPath = Path.Combine(Build.GetBaseDataPath(), "log.txt");
            }
        }

        public static void SetMainThread()
        {
            _mainThreadId = Thread.CurrentThread.ManagedThreadId;
        }

        /// <summary>
        /// Returns whether the user's database folder existed and was deleted.
        /// </summary>
        public static bool WipeDatabase(string userId, string basePath)
        {
            // An empty user id would name the base folder itself.
            if (string.IsNullOrEmpty(userId))
            {
                return false;
            }
            var path = Path.Combine(basePath, userId);
            if (!Directory.Exists(path))
            {
                return false;
            }
            try
            {
                Directory.Delete(path, true);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Logging.Error($"Wiping database {path} failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Writes diagnostic.txt in the base data path (device version and the log so far) and
        /// returns its path, or null when it cannot be written.
        /// </summary>
        public static string GenerateDiagnostic()
        {
            var basePath = Build.GetBaseDataPath();
            var reportPath = Path.Combine(basePath, "diagnostic.txt");
            var logPath = Path.Combine(basePath, "log.txt");
            try
            {
                lock (LogLock)
                {
                    var report = new StringBuilder();
                    report.AppendLine("Diagnostic report " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    report.AppendLine("Device version: " + DeviceVersion.Instance()?.GetDeviceVersion());
                    report.AppendLine("Log:");
                    if (File.Exists(logPath))
                    {
                        report.Append(File.ReadAllText(logPath));
                    }
                    File.WriteAllText(reportPath, report.ToString());
                }
                return reportPath;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Logging.Error("Writing the diagnostic report failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Creates the user's database folder and keeps the host data. An I/O failure reports the
        /// database as locked.
        /// </summary>
        public InitStatus Initialize(string basePath, string userId, string authToken, string userAgent,
            string osVersion, int buildNumber, byte[] hostData, string apiBaseUrl, string webBaseUrl,
            string cdnBaseUrl, string elementsBaseHost)
        {
            _userId = userId;
            _databasePath = Path.Combine(basePath, userId);
            _hostData = hostData;
            try
            {
                Directory.CreateDirectory(_databasePath);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Logging.Error($"Creating database {_databasePath} failed: {ex.Message}");
                return InitStatus.DBLocked;
            }
            Logging.Info($"Core initialized for {userId} (api {apiBaseUrl}, web {webBaseUrl}, cdn {cdnBaseUrl}, elements {elementsBaseHost})");
            return InitStatus.Okay;
        }

        /// <summary>
        /// The host message is UTF-8 JSON with exactly the keys web_base_url, api_base_url,
        /// cdn_base_url and elements_base_host. Null without host data, or when the message is not
        /// such an object.
        /// </summary>
        public Dictionary<string, string> GetHostDictionary()
        {
            if (_hostData == null)
            {
                return null;
            }
            try
            {
                var hosts = JsonConvert.DeserializeObject<Dictionary<string, string>>(Encoding.UTF8.GetString(_hostData));
                foreach (var key in new[] { "web_base_url", "api_base_url", "cdn_base_url", "elements_base_host" })
                {
                    if (hosts == null || !hosts.ContainsKey(key))
                    {
                        Logging.Error("Host message lacks " + key);
                        return null;
                    }
                }
                return hosts;
            }
            catch (JsonException ex)
            {
                Logging.Error("Host message is not valid JSON: " + ex.Message);
                return null;
            }
        }

        public void InitializeIndexes()
        {
            Logging.Info($"Core ({_userId}) has no indexes to build");
        }

        public NativeBridge CreateNativeBridge(IntPtr hWnd)
        {
            return new NativeBridge(_userId, hWnd);
        }

        private string InboxPath => Path.Combine(_databasePath, "inbox");

        public bool DatabaseIsEmpty()
        {
            return !File.Exists(InboxPath);
        }

        public string GetElementResourcesDirectory()
        {
            return Path.Combine(_databasePath, "elements");
        }

        /// <summary>
        /// The file need not exist. Leading slashes of path are dropped so it stays inside the
        /// element's folder.
        /// </summary>
        public string GetElementResourceFilePath(string elementConfigId, string version, string path)
        {
            return Path.Combine(GetElementResourcesDirectory(), elementConfigId, version, path.TrimStart('/', '\\'));
        }

        /// <summary>
        /// Returns (html, "text/html") for a page that loads the Elements API files the arguments
        /// name (elements_css_url, elements_css_retina_url, elements_module_loader_js_url,
        /// elements_js_url) and then /&lt;element_config_id&gt;/&lt;version&gt;/index.js, or null when
        /// element_config_id or version is missing.
        /// </summary>
        public Tuple<string, string> GetElementFrame(Dictionary<string, string> args)
        {
            if (args == null || !args.TryGetValue("element_config_id", out var elementConfigId) ||
                !args.TryGetValue("version", out var version) ||
                string.IsNullOrEmpty(elementConfigId) || string.IsNullOrEmpty(version))
            {
                return null;
            }
            var script = $"/{Uri.EscapeDataString(elementConfigId)}/{Uri.EscapeDataString(version)}/index.js";
            string Tag(string key, string format) =>
                args.TryGetValue(key, out var url) ? string.Format(format, WebUtility.HtmlEncode(url)) : "";
            var head = Tag("elements_css_url", "<link rel=\"stylesheet\" href=\"{0}\">") +
                Tag("elements_css_retina_url", "<link rel=\"stylesheet\" media=\"(min-resolution: 2dppx)\" href=\"{0}\">") +
                Tag("elements_module_loader_js_url", "<script src=\"{0}\"></script>") +
                Tag("elements_js_url", "<script src=\"{0}\"></script>");
            var html = $"<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\">{head}</head>\n" +
                $"<body><script src=\"{script}\"></script></body></html>\n";
            return new Tuple<string, string>(html, "text/html");
        }

        public void StartUpdating(bool updateInbox)
        {
            Logging.Info($"Core ({_userId}) updating, inbox: {updateInbox}");
            if (updateInbox)
            {
                UpdateInbox();
            }
        }

        public void StartBackgroundUpdating()
        {
            Logging.Info($"Core ({_userId}) background updating");
        }

        public void StopUpdating(bool background, bool keepNotifications)
        {
            Logging.Info($"Core ({_userId}) stopped updating, background: {background}");
        }

        /// <summary>
        /// Stores the inbox marker in the database folder. False once the folder is gone.
        /// </summary>
        public bool UpdateInbox()
        {
            if (!Directory.Exists(_databasePath))
            {
                return false;
            }
            File.WriteAllText(InboxPath, DateTime.UtcNow.ToString("o"));
            return true;
        }

        /// <summary>
        /// Appends the message, base64, to the "websocket" file of the database folder.
        /// </summary>
        public void UpdateFromWebsocket(byte[] message, bool fromNotifySocket)
        {
            if (!Directory.Exists(_databasePath))
            {
                return;
            }
            var line = (fromNotifySocket ? "notify " : "main ") + Convert.ToBase64String(message) + Environment.NewLine;
            File.AppendAllText(Path.Combine(_databasePath, "websocket"), line);
        }

        public void WebsocketDisconnected()
        {
            Logging.Info($"Core ({_userId}) websocket disconnected");
        }

        /// <summary>
        /// A base64 script for the other accounts' windows, naming this account and whether it is
        /// being removed (clear).
        /// </summary>
        public string GetLinkedAccountInitializationData(bool clear)
        {
            var account = JsonConvert.SerializeObject(new Dictionary<string, object> {
                { "user_id", _userId },
                { "signed_in", !clear }
            });
            return Convert.ToBase64String(Encoding.UTF8.GetBytes($"app.desktop.updateLinkedAccount({account})"));
        }

        public string GetCompanyName()
        {
            return null;
        }

        public string GetCompanyId()
        {
            return null;
        }

        public bool HasUnseenSignals()
        {
            return false;
        }

        public bool ShouldOpenObjectInMole(string objectId)
        {
            return false;
        }

        public bool ImportIsRestricted(string companyId)
        {
            return false;
        }

        public bool ExportIsRestricted(string companyId)
        {
            return false;
        }

        public void Destroy()
        {
            Logging.Info($"Core ({_userId}) destroyed");
            NotificationDelegate = null;
            ToJsMessageDelegate = null;
            SignOutDelegate = null;
            UpdateLinkedAccountDelegate = null;
            UpdateUnsavedChangesDelegate = null;
            WarnDatabaseWriteErrorDelegate = null;
        }
    }
}
