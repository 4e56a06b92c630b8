/*
 * Offers one button handler per way of crashing the app, so crash reporting can be tried for each
 * kind of failure and each thread context. The failures are thrown synchronously on the UI thread,
 * inside async void handlers, inside awaited thread-pool tasks, and inside tasks that nobody
 * observes. Other handlers post a window message to every top-level window, call the App Center
 * test crash, and point the CefSharp browser passed in at Chromium's debug crash pages.
 */
using System;
using System.Diagnostics;
using System.Windows;
using Microsoft.AppCenter.Crashes;

namespace Desktop 
{
  public partial class CrashDialog : Window
  {
    /// <summary>
    /// Browser supplied by the caller; only the three CEF handlers use it, by navigating it to a
    /// crash URL.
    /// </summary>
    private readonly CefSharp.WinForms.ChromiumWebBrowser _webView;

    public CrashDialog(CefSharp.WinForms.ChromiumWebBrowser webView)
    {
      _webView = webView;

      InitializeComponent();
    }

    void OnClick_MainThreadException(object sender, RoutedEventArgs e)
    {
      throw new Exception();
    }

    void OnClick_MainThreadTraceAssert(object sender, RoutedEventArgs e)
    {
      Trace.Assert(false);
    }

    void OnClick_MainThreadAbort(object sender, RoutedEventArgs e)
    {
      Crash.Abort();
    }

    void OnClick_MainThreadCheckFail(object sender, RoutedEventArgs e)
    {
      Crash.CheckFail();
    }

    void OnClick_MainThreadSegfault(object sender, RoutedEventArgs e)
    {
      Crash.Segfault();
    }

    /// <summary>
    /// With no await, the body runs synchronously on the UI thread, but the async void machinery
    /// catches the exception and raises it again through the dispatcher's synchronization context
    /// instead of up the click's call stack.
    /// </summary>
    async void OnClick_AsyncException(object sender, RoutedEventArgs e)
    {
      throw new Exception();
    }

    async void OnClick_AsyncTraceAssert(object sender, RoutedEventArgs e)
    {
      Trace.Assert(false);
    }

    async void OnClick_AsyncAbort(object sender, RoutedEventArgs e)
    {
      Crash.Abort();
    }

    async void OnClick_AsyncCheckFail(object sender, RoutedEventArgs e)
    {
      Crash.CheckFail();
    }

    async void OnClick_AsyncSegfault(object sender, RoutedEventArgs e)
    {
      Crash.Segfault();
    }

    /// <summary>
    /// The lambda fails on a thread-pool thread; the exception is stored in the task and rethrown
    /// at the await back on the UI context, where async void hands it to the dispatcher.
    /// </summary>
    async void OnClick_TaskException(object sender, RoutedEventArgs e)
    {
      await System.Threading.Tasks.Task.Run(() => { throw new Exception(); });
    }

    async void OnClick_TaskTraceAssert(object sender, RoutedEventArgs e)
    {
      await System.Threading.Tasks.Task.Run(() => { Trace.Assert(false); });
    }

    async void OnClick_TaskAbort(object sender, RoutedEventArgs e)
    {
      await System.Threading.Tasks.Task.Run(() => { Crash.Abort(); });
    }

    async void OnClick_TaskCheckFail(object sender, RoutedEventArgs e)
    {
      await System.Threading.Tasks.Task.Run(() => { Crash.CheckFail(); });
    }

    async void OnClick_TaskSegfault(object sender, RoutedEventArgs e)
    {
      await System.Threading.Tasks.Task.Run(() => { Crash.Segfault(); });
    }

    /// <summary>
    /// The task is never awaited or inspected, so its exception is not rethrown anywhere; it only
    /// reaches TaskScheduler.UnobservedTaskException once the faulted task is collected and
    /// finalized.
    /// </summary>
    void OnClick_UnobservedTaskException(object sender, RoutedEventArgs e)
    {
      System.Threading.Tasks.Task.Run(() => { throw new Exception(); });
    }

    void OnClick_UnobservedTaskTraceAssert(object sender, RoutedEventArgs e)
    {
      System.Threading.Tasks.Task.Run(() => { Trace.Assert(false); });
    }

    void OnClick_UnobservedTaskAbort(object sender, RoutedEventArgs e)
    {
      System.Threading.Tasks.Task.Run(() => { Crash.Abort(); });
    }

    void OnClick_UnobservedTaskCheckFail(object sender, RoutedEventArgs e)
    {
      System.Threading.Tasks.Task.Run(() => { Crash.CheckFail(); });
    }

    void OnClick_UnobservedTaskSegfault(object sender, RoutedEventArgs e)
    {
      System.Threading.Tasks.Task.Run(() => { Crash.Segfault(); });
    }

    /// <summary>
    /// The message goes to every top-level window, including this app's WinForms window that
    /// handles it.
    /// </summary>
    void OnClick_WinFormsException(object sender, RoutedEventArgs e)
    {
      // PostMessage queues the message and returns at once, so any failure happens later, when a
      // receiving window processes it, not inside this click.
      Win32.User32.PostMessage(
        new IntPtr(Win32.User32.HWND_BROADCAST),
        Win32.WM_CRASH_JALTETRA,
        IntPtr.Zero,
        IntPtr.Zero);
    }

    void OnClick_AppCenterException(object sender, RoutedEventArgs e)
    {
      Crashes.GenerateTestCrash();
    }

    void OnClick_CEFBrowserProcessCrash(object sender, RoutedEventArgs e)
    {
      // Chromium debug URL that takes down the browser process itself, not just a page.
      _webView.Load("chrome://inducebrowsercrashforrealz");
    }

    void OnClick_CEFRendererProcessCrash(object sender, RoutedEventArgs e)
    {
      // Kills the renderer process for the page shown in this browser.
      _webView.Load("chrome://crash");
    }

    void OnClick_CEFGPUProcessCrash(object sender, RoutedEventArgs e)
    {
      _webView.Load("chrome://gpucrash");
    }
  }
}
