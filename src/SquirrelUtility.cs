using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using static Desktop.Win32;

namespace Desktop
{
    /// <summary>
    /// Helpers for the install and uninstall hooks run by the updater.
    /// </summary>
    static class SquirrelUtility
    {
        /// <summary>
        /// Deletes the folder and everything in it. Whatever can't be deleted now (a file still in
        /// use, say) is marked to be deleted when Windows next starts: the files first, then the
        /// folders, deepest first, so each folder is empty by the time its turn comes.
        /// </summary>
        public static Task DeleteDirectoryWithFallbackToNextReboot(string path)
        {
            return Task.Run(() =>
            {
                if (!Directory.Exists(path))
                {
                    return;
                }
                try
                {
                    Directory.Delete(path, recursive: true);
                    return;
                }
                catch (Exception ex)
                {
                    Logging.Warn($"Could not delete {path}, deleting the rest on the next reboot: {ex.Message}");
                }

                foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                {
                    DeleteOrMarkForReboot(file, () => File.Delete(file));
                }
                var directories = Directory.EnumerateDirectories(path, "*", SearchOption.AllDirectories)
                    .OrderByDescending(d => d.Length)
                    .Concat(new[] { path });
                foreach (var directory in directories)
                {
                    DeleteOrMarkForReboot(directory, () => Directory.Delete(directory));
                }
            });
        }

        private static void DeleteOrMarkForReboot(string path, Action delete)
        {
            try
            {
                delete();
            }
            catch (Exception)
            {
                // A null new name with this flag deletes the file or (empty) folder at the next
                // reboot.
                if (!Kernel32.MoveFileEx(path, null, Kernel32.MOVEFILE_DELAY_UNTIL_REBOOT))
                {
                    Logging.Error($"Could not mark {path} for deletion on reboot.");
                }
            }
        }
    }
}
