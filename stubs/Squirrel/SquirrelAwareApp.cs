// Stand-in for Squirrel's SquirrelAwareApp (updater): runs the install, update, obsolete, uninstall and first-run hooks named by the command line.
using System;
using System.Linq;

namespace Squirrel
{
    public static class SquirrelAwareApp
    {
        /// <summary>
        /// Reads "--squirrel-install|updated|obsolete|uninstall &lt;version&gt;" or
        /// "--squirrel-firstrun" from the given or the process arguments. After any hook but
        /// first-run the process exits, as the installer expects.
        /// </summary>
        public static void HandleEvents(
            Action<Version> onInitialInstall = null,
            Action<Version> onAppUpdate = null,
            Action<Version> onAppObsoleted = null,
            Action<Version> onAppUninstall = null,
            Action onFirstRun = null,
            string[] arguments = null)
        {
            var args = arguments ?? Environment.GetCommandLineArgs().Skip(1).ToArray();
            if (args.Length == 0)
            {
                return;
            }
            if (args[0] == "--squirrel-firstrun")
            {
                onFirstRun?.Invoke();
                return;
            }

            Action<Version> hook;
            switch (args[0])
            {
                case "--squirrel-install": hook = onInitialInstall; break;
                case "--squirrel-updated": hook = onAppUpdate; break;
                case "--squirrel-obsolete": hook = onAppObsoleted; break;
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
