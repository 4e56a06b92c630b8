/*
 * WPF application that keeps running until Shutdown is called explicitly, even with no windows
 * open.
 */
using System.Windows;

namespace Desktop
{
    public class WpfApplication : Application
    {
        public WpfApplication()
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
        }
    }
}
