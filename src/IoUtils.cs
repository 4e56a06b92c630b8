using CefSharp;
using Microsoft.AppCenter.Crashes;
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Forms;

namespace Desktop {
    /// <summary>
    /// Various IO-related utilities, as well as general uncategorized functions. This should only contain functions specific to Windows.
    /// </summary>
    class IoUtils {
        /// <summary>
        /// Shared by the whole process and null until a folder is set; the getter resets it to null
        /// when the folder no longer exists.
        /// </summary>
        private static string lastUserChosenDirectory = null;
        public static string[] DEFAULT_ALLOWED_URL_SCHEMES = {
            "http",
            "https",
            "mailto",
            "tel",
            "jamfselfservice",
            "keybase",
            "message",
            "notes",
            "slack",
            "slackmdm",
            "slackintune",
            "slackdebug",
            "slackbeta",
            "slackprototype",
            "smb",
            "xmpp",
            "vnc",
            "goodtask3",
            "sfanalytics",
            "adir",
            "alchemy",
            "core",
            "efin",
            "fusionx",
            "hdfs",
            "hello",
            "ilog",
            "its-conductor",
            "livability",
            "nfa",
            "phantom",
            "x-phantom",
            "rdar",
            "repair",
            "rxcloud",
            "snr",
            "snrx",
            "swbd",
            "thegrove",
            "unib",
        };

        /// <summary>
        /// This returns the last user-chosen save directory if the directory currently exists.
        /// If no directory has been chosen or user-chosen directory has been removed, falls back
        /// to the user's desktop folder.
        /// </summary>
        public static string GetLastUserChosenDirectory() {
            // Clearing the field means that, once the folder is gone, every call returns the
            // desktop until a new folder is set.
            if (lastUserChosenDirectory == null || !Directory.Exists(lastUserChosenDirectory)) {
                lastUserChosenDirectory = null;
                return Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            }

            return lastUserChosenDirectory;
        }

        /// <summary>
        /// Set path of last user-chosen directory.
        /// </summary>
        public static void SetLastUserChosenDirectory(string newDirectory) {
            // A plain absolute path also parses, so "C:\Users" stays "C:\Users". A relative path
            // throws UriFormatException to the caller.
            lastUserChosenDirectory = new Uri(newDirectory).LocalPath; // converts from e.g. file://C:/Users/ -> C:/Users/
        }

        /// <summary>
        /// Recursively deletes all files and directories within "path" as well as path itself.
        /// </summary>
        public static void DeleteDirectory(string path) {
            // Subfolders go first, each with its own try, so one failing subtree is logged and the
            // rest are still removed. GetDirectories is outside any try, so a missing path throws
            // to the caller.
            foreach (string directory in Directory.GetDirectories(path)) {
                DeleteDirectory(directory);
            }

            try {
                Directory.Delete(path, true);
            } catch (Exception) {
                Logging.Error("Failed to delete " + path);
            }
        }

        /// <summary>
        /// Changes the characters in title that Windows doesn't like for filenames to underscores.
        /// </summary>
        /// <param name="title"> file title (ex: /ReactionsModal.js)</param>
        /// <returns>returns the valid filename (ex: _ReactionsModal.js)</returns>
        public static string ValidFileName(string title) {
            String fileName = title;

            // Path separators are invalid file-name characters too, so "a/b:c" becomes "a_b_c". An
            // empty title comes back empty.
            foreach (Char c in Path.GetInvalidFileNameChars()) {
                if (fileName.Contains(c.ToString())) {
                    fileName = fileName.Replace(c, '_');
                }
            }

            return fileName;
        }

        /// <summary>
        /// Convert System.Drawing.Icon to System.Windows.Media.ImageSource for the task bar icon
        /// </summary>
        public static ImageSource ToImageSource(Icon icon) {
            // Int32Rect.Empty takes the whole icon. The icon's handle must still be valid here, so
            // the caller must not dispose it first.
            return Imaging.CreateBitmapSourceFromHIcon(
                icon.Handle,
                System.Windows.Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
        }

        /// <summary>
        /// This returns the path to the folder where the app should save temporary files 
        /// </summary>
        /// <param name="userId">We use this to create different folders for the same file for different users in case when user logout and login with a different account </param>
        /// <returns></returns>
        public static string GetTempFolderPath(string userId) {
            var appDir = AppDomain.CurrentDomain.BaseDirectory;
            var path = Path.Combine(appDir, "tmp", userId);
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Makes a vanilla webclient use the correct proxy if one is needed.
        /// </summary>
        /// <returns>The webclient.</returns>
        public static WebClient CreateWebClient() {
            // This setting applies to the whole process, so it affects every later connection, not
            // only this client.
            ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            WebClient wc = new WebClient();

            IWebProxy proxy = WebRequest.DefaultWebProxy;

            if (proxy != null) {
                // DefaultWebProxy is one shared object, so these logged-on user credentials also
                // apply to other requests that go through it.
                proxy.Credentials = CredentialCache.DefaultCredentials;
                wc.Proxy = proxy;
            }

            return wc;
        }

        /// <summary>
        /// Open the given url in an external browser. If we don't have an appropriate program for this url, show an error window.
        /// </summary>
        /// <param name="owner">The window that owns the error window (for position).</param>
        /// <param name="url">The URL</param>
        public static void OpenLink(System.Windows.Forms.IWin32Window owner, string url) {
            try {
                var uri = new Uri(url);
                // The match is case-sensitive, but Uri lowercases the scheme. A scheme not on the
                // list is ignored with no dialog; the dialog shows only when parsing or
                // Process.Start throws.
                if (Array.Exists(DEFAULT_ALLOWED_URL_SCHEMES,
                    (allowed_scheme) => uri.Scheme.Equals(allowed_scheme))) {
                    System.Diagnostics.Process.Start(url);
                }
            } catch (Exception) {
                string message = Localization._("We couldn't find a suitable application to open this link: %(link)s");
                message = Localization.Format(message, new { link = url });
                message += "\n\n";
                message += Localization._("Would you like to copy the link to the clipboard?");
                DialogResult result = MessageBox.Show(owner, message, Localization._("Error"), MessageBoxButtons.OKCancel, MessageBoxIcon.Error);

                if (result == DialogResult.OK) {
                    ClipboardSetText(owner, url);
                }
            }
        }

        /// <summary>
        /// Set the Windows clipboard.
        /// </summary>
        /// <param name="owner">The window that owns the error window (for position).</param>
        /// <param name="text">The text to save to the clipboard.</param>
        public static void ClipboardSetText(System.Windows.Forms.IWin32Window owner, string text) {
            try {
                // Only ExternalException (clipboard held by another program) is handled; other
                // exceptions reach the caller.
                Clipboard.SetText(text);
            } catch (System.Runtime.InteropServices.ExternalException) {
                string message = Localization._("We couldn't access the clipboard to save your text. This is probably because another program is currently using it.");
                message += "\n\n";
                message += Localization._("Would you like to try again?");
                DialogResult result = System.Windows.Forms.MessageBox.Show(owner, message, Localization._("Error"), MessageBoxButtons.OKCancel, MessageBoxIcon.Error);

                if (result == DialogResult.OK) {
                    // The retry is queued so this handler returns first. Each failure asks again,
                    // so retries go on until they succeed or the user cancels.
                    ApplicationController.Instance.Dispatcher.InvokeAsync(() => {
                        ClipboardSetText(owner, text);
                    });
                }
            }
        }
    }
} // namespace Desktop
