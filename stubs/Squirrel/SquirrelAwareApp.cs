// Stand-in for Squirrel's SquirrelAwareApp (updater): runs the install, update and uninstall hooks named by the command line.
using System;
using System.Linq;

namespace Squirrel
{
    public static class SquirrelAwareApp
    {
        /// <summary>
        /// Reads "--squirrel-install|updated|uninstall &lt;version&gt;" from the process
        /// arguments. After any hook the process exits, as the installer expects.
        /// </summary>
        public static void HandleEvents(
            Action<Version> onInitialInstall = null,
            Action<Version> onAppUpdate = null,
            Action<Version> onAppUninstall = null)
        {
            var args = Environment.GetCommandLineArgs().Skip(1).ToArray();
            if (args.Length == 0)
            {
                return;
            }

            Action<Version> hook;
            switch (args[0])
            {
                case "--squirrel-install": hook = onInitialInstall; break;
                case "--squirrel-updated": hook = onAppUpdate; break;
                case "--squirrel-uninstall": hook = onAppUninstall; break;
                default: return;
            }
            Version version;
            Version.TryParse(args.Length > 1 ? args[1] : "", out version);
            hook?.Invoke(version);
            Environment.Exit(0);
        }
    }
}
