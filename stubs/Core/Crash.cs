// Stand-in for the native sync core's crash triggers, used by the crash-test dialog.
using System;
using System.Runtime.InteropServices;

namespace Desktop
{
    public static class Crash
    {
        public static void Abort()
        {
            Environment.FailFast("Crash test: abort");
        }

        /// <summary>
        /// Like a failed check in the core: the failure is logged and the process ends.
        /// </summary>
        public static void CheckFail()
        {
            Logging.Error("Check failed: crash test");
            Environment.FailFast("Check failed: crash test");
        }

        /// <summary>
        /// Reads address zero. The runtime may turn the fault into an exception.
        /// </summary>
        public static void Segfault()
        {
            Marshal.ReadInt32(IntPtr.Zero);
        }
    }
}
