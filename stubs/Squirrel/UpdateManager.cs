// Stand-in for Squirrel's UpdateManager (updater): checks the RELEASES list for a newer version; it downloads and applies no package, so RestartApp starts the same executable again.
using System;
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
            // Squirrel installs each version in <root>\app-<version>\, so by default the root is
            // the folder above the running executable's.
            RootAppDirectory = rootDirectory
                ?? (applicationName != null
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), applicationName)
                    : Path.GetDirectoryName(Path.GetDirectoryName(ExePath)));
        }

        public string RootAppDirectory { get; }

        private static string ExePath
        {
            get { return (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location; }
        }

        /// <summary>
        /// Reads RELEASES under the update URL or folder and returns the newest entry whose version
        /// is above the running one, else null. A failed read throws.
        /// </summary>
        public async Task<ReleaseEntry> UpdateApp()
        {
            var data = await _downloader.DownloadUrl(ReleasesUrl());
            var current = Padded((Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version);
            return Encoding.UTF8.GetString(data).Trim('\uFEFF').Split('\n')
                .Select(ReleaseEntry.Parse)
                .Where(e => e != null && Padded(e.Version) > current)
                .OrderByDescending(e => Padded(e.Version))
                .FirstOrDefault();
        }

        private string ReleasesUrl()
        {
            Uri uri;
            if (Uri.TryCreate(_urlOrPath, UriKind.Absolute, out uri) && !uri.IsFile)
            {
                return _urlOrPath.TrimEnd('/') + "/RELEASES";
            }
            var folder = uri != null ? uri.LocalPath : Path.GetFullPath(_urlOrPath);
            return new Uri(Path.Combine(folder, "RELEASES")).AbsoluteUri;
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
        /// Starts this executable again; the caller is exiting.
        /// </summary>
        public static void RestartApp()
        {
            System.Diagnostics.Process.Start(ExePath);
        }

        public void Dispose()
        {
            // Nothing is held open between calls.
        }
    }
}
