/*
 * Registers the app under the current user as the handler for its URL protocols and import file
 * extensions, and sets local crash-dump options. UpdateRegistry chooses the exe to point at and
 * calls DoUpdateRegistry once per protocol. Each of those calls writes the protocol class keys,
 * adds the protocol to OpenWithProgids for every import extension and rewrites the Windows Error
 * Reporting LocalDumps values. All writes go through EditKey under HKEY_CURRENT_USER, and
 * RemoveProgId deletes the protocol class trees again.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Desktop
{
    internal class Registry
    {
        /// <summary>
        /// Each listed exe gets a LocalDumps subkey under both WerPaths entries, which makes four
        /// keys in all.
        /// </summary>
        internal static readonly string[] CrashDumpExes = { "CefSharp.BrowserSubprocess.exe", "Jaltetra.exe" };
        internal static readonly string[] WerPaths = {
            @"SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\Windows Error Reporting\LocalDumps"
        };

        internal static void UpdateRegistry()
        {
            try
            {
                string exePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                // Non-dev builds point the login protocol at the newest installed exe when one
                // exists. Dev builds, and machines without an install, use the running assembly.
                if (!Build.IsDevBuild() && GetProdExePath() != null)
                {
                    exePath = GetProdExePath();
                }

                // The command quotes the exe path and passes the opened URL as %1, for example
                // "C:\app\Jaltetra.exe" "%1".
                DoUpdateRegistry("Jaltetra", "Jaltetra-Login",
                    string.Format("\"{0}\" \"%1\"", exePath));
                // The plain Jaltetra protocol is registered only when an installed exe is found.
                if (GetProdExePath() != null)
                {
                    DoUpdateRegistry("Jaltetra", "Jaltetra",
                    string.Format("\"{0}\" \"%1\"", GetProdExePath()));
                }

                // Only dev builds register the extra JaltetraDev protocol, which points at the
                // running assembly.
                if (!Build.IsDevBuild()) return;
                DoUpdateRegistry("Jaltetra (Dev)", "JaltetraDev",
                    string.Format("\"{0}\" \"%1\"", System.Reflection.Assembly.GetExecutingAssembly().Location));
            }
            catch (Exception ex)
            {
                // Any registry or version-parsing failure is logged, and the registrations after
                // it are skipped.
                Logging.Exception(ex);
            }
        }

        internal static void RemoveProgId()
        {
            try
            {
                // Only the class trees are removed. The OpenWithProgids values and LocalDumps keys
                // written during registration remain.
                EditKey(@"Software\Classes", key =>
                {
                    // Each tree is deleted only if present; a missing key is skipped, not thrown on.
                    key.DeleteSubKeyTree("Jaltetra", false);
                    key.DeleteSubKeyTree("JaltetraDev", false);
                    key.DeleteSubKeyTree("Jaltetra-Login", false);
                });
            }
            catch (Exception ex)
            {
                Logging.Exception(ex);
            }
        }

        private static void DoUpdateRegistry(string friendlyName, string progId, string startupCommand)
        {
            string key = string.Format("Software\\Classes\\{0}", progId);
            EditKey(key, delegate(RegistryKey rk)
            {
                // The key's default value holds the friendly name, and the empty "URL Protocol"
                // value marks the class as a URL protocol handler for Windows.
                rk.SetValue(null, friendlyName);
            });

            EditKey(key,
                delegate (RegistryKey rk)
                {
                    rk.SetValue("URL Protocol", "");
                });

            key = string.Format(@"Software\Classes\{0}\DefaultIcon", progId);
            if (GetProdExePath() != null)
            {
                EditKey(key, delegate(RegistryKey rk)
                {
                    // The icon is app.ico in the folder of the installed exe, and it is set only
                    // when an install exists.
                    rk.SetValue(null, Path.Combine(new FileInfo(GetProdExePath()).DirectoryName, "app.ico"));
                });
            }

            key = string.Format("Software\\Classes\\{0}\\shell\\open", progId);
            EditKey(key, delegate (RegistryKey rk)
            {
                rk.SetValue("FriendlyAppName", friendlyName);
            });

            key = string.Format("Software\\Classes\\{0}\\shell\\open\\command", progId);
            EditKey(key, delegate (RegistryKey rk) {
                rk.SetValue(null, startupCommand);
            });

            foreach (string ext in ApplicationController.ImportFileExtensions)
            {
                UpdateFileExtension(ext, progId);
            }

            SetWERSettings();
        }

        private static void UpdateFileExtension(string extension, string progId)
        {
            var key = string.Format(@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\{0}\OpenWithProgids", extension);
            EditKey(key, delegate (RegistryKey rk) {
                // The progId is added as a value name with empty binary data; its presence in
                // OpenWithProgids is what counts.
                rk.SetValue(progId, new byte[0]);
            });
        }

        private static void SetWERSettings()
        {
            foreach (string werPath in WerPaths)
            {
                foreach (string exeName in CrashDumpExes)
                {
                    string key = string.Format(@"{0}\{1}", werPath, exeName);
                    // #10 dump
                    EditKey(key, delegate(RegistryKey rk)
                    {
                        rk.SetValue("DumpCount", 10, RegistryValueKind.DWord);
                    });
                    // mini dump
                    EditKey(key, delegate(RegistryKey rk)
                    {
                        rk.SetValue("DumpType", 1, RegistryValueKind.DWord);
                    });
                }
            }
        }

        private static bool EditKey(string key, Action<RegistryKey> action)
        {
            // CreateSubKey opens an existing key or creates it along with its parents. A null
            // result is logged and returned as false, and the key is disposed after the action
            // runs.
            using (RegistryKey rk = global::Microsoft.Win32.Registry.CurrentUser.CreateSubKey(key,
                Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                if (rk == null)
                {
                    Logging.Error("Could not open registry key: " + key);
                    return false;
                }

                action(rk);
                return true;
            }
        }

        private static int DirToBuildNumber(string dir)
        {
            // The folder name without its app- prefix is parsed as a Version, so app-1.4.2 gives
            // 1.4.2. A name that does not parse throws, and the exception reaches UpdateRegistry's
            // catch.
            var version = Path.GetFileName(dir).Substring("app-".Length);
            return Build.GetBuildNumber(Version.Parse(version));
        }

        private static string GetProdExePath()
        {
            string localApplicationData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            string installDirPath = Path.Combine(localApplicationData, "Jaltetra");
            // The newest build number wins. A missing install directory gives null.
            if (!Directory.Exists(installDirPath))
                return null;
            // Every app-* folder is ranked by build number and the last one is taken. The exe path
            // is composed without checking that the file exists, and having no matching folder
            // gives null.
            string latestVersionDir = System.IO.Directory.GetDirectories(installDirPath, "app-*").OrderBy(DirToBuildNumber).LastOrDefault();
            return latestVersionDir != null ? Path.Combine(latestVersionDir, "Jaltetra.exe") : null;
        }
    }
}
