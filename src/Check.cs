/*
 * Runtime assertions that throw a bare Exception when a condition fails, plus a record of which
 * thread is the main one. SetMainThread must run once, on the main thread, before MainThread or
 * NotMainThread is called, because both read the thread-local flag it creates.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System;

namespace Desktop
{
    class Check
    {
        internal static void SetMainThread()
        {
            lock (Lock) {
                if (_mainThread != null) {
                    throw new Exception("Main thread already set.");
                }
                // Other threads get the factory's false, so only the thread that called this
                // method reads true.
                _mainThread = new ThreadLocal<bool>(() => { return false; });
                _mainThread.Value = true;
            }
        }
        public static void True(bool expression) {
            if (!expression) {
                throw new Exception();
            }
        }
        public static void NotNull(object obj) {
            if (obj == null) {
                throw new Exception();
            }
        }

        public static void MainThread() {
           if (!_mainThread.Value) {
                throw new Exception();
            }
        }

        public static void NotMainThread() {
               if (_mainThread.Value) {
                   throw new Exception();
               }
        }

        private static ThreadLocal<bool> _mainThread = null;
        private static readonly object Lock = new object();
    }
}
