// Stand-in for Squirrel's UpdateManager (updater): checks the RELEASES list for a newer version; it downloads and applies no package, so RestartApp starts the same executable again once this process has exited.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace Squirrel
{
    public class UpdateManager : IDisposable
    {
        private readonly string _urlOrPath;
        private readonly FileDownloader _downloader;

        public UpdateManager(string urlOrPath, string applicationName, string rootDirectory, FileDownloader urlDownloader)
        {
            _urlOrPath = urlOrPath;
            _downloader = urlDownloader;
            // Squirrel installs each version in <root>\app-<version>\, so the root is the folder
            // above the running executable's.
            RootAppDirectory = Path.GetDirectoryName(Path.GetDirectoryName(ExePath));
        }

        public string RootAppDirectory { get; }

        private static string ExePath
        {
            get { return (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location; }
        }

        /// <summary>
        /// Reads RELEASES under the update URL and returns the newest entry whose version
        /// is above the running one, else null. A failed read throws.
        /// </summary>
        public async Task<ReleaseEntry> UpdateApp()
        {
            var data = await _downloader.DownloadUrl(_urlOrPath.TrimEnd('/') + "/RELEASES");
            var current = Padded((Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version);
            return Encoding.UTF8.GetString(data).Trim('\uFEFF').Split('\n')
                .Select(ReleaseEntry.Parse)
                .Where(e => e != null && Padded(e.Version) > current)
                .OrderByDescending(e => Padded(e.Version))
                .FirstOrDefault();
        }

        // 1.2.3 and 1.2.3.0 compare equal.
        private static Version Padded(Version v)
        {
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        }

        public void CreateShortcutForThisExe()
        {
            // The shortcuts point at the root executable when there is one, else at this one.
            var target = Path.Combine(RootAppDirectory, Path.GetFileName(ExePath));
            if (!File.Exists(target))
            {
                target = ExePath;
            }
            // The Windows Script Host shell writes .lnk files.
            var shellType = Type.GetTypeFromProgID("WScript.Shell", true);
            var shell = Activator.CreateInstance(shellType);
            foreach (var link in ShortcutPaths())
            {
                var shortcut = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { link });
                var type = shortcut.GetType();
                type.InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, new object[] { target });
                type.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcut, new object[] { Path.GetDirectoryName(target) });
                type.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
            }
        }

        public void RemoveShortcutForThisExe()
        {
            foreach (var link in ShortcutPaths())
            {
                File.Delete(link);
            }
        }

        private static string[] ShortcutPaths()
        {
            var name = Path.GetFileNameWithoutExtension(ExePath) + ".lnk";
            return new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), name),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), name),
            };
        }

        /// <summary>
        /// Starts this executable again once this process has exited: a hidden PowerShell waits
        /// for this process's id, then starts it. The caller is exiting.
        /// </summary>
        public static void RestartApp()
        {
            var script = "Wait-Process -Id " + Process.GetCurrentProcess().Id + " -ErrorAction SilentlyContinue; " +
                "Start-Process -FilePath '" + ExePath.Replace("'", "''") + "'";
            Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -Command \"" + script + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            });
        }

        public void Dispose()
        {
            // Nothing is held open between calls.
        }
    }
}
