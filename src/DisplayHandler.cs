using CefSharp;

namespace Desktop
{
    /// <summary>
    /// The main window's display handler. Every event is left to the browser's default handling.
    /// </summary>
    internal class DisplayHandler : IDisplayHandler
    {
        void IDisplayHandler.OnTitleChanged(IWebBrowser chromiumWebBrowser, TitleChangedEventArgs titleChangedArgs)
        {
        }

        /// <summary>
        /// Returning false lets the browser log the console message itself.
        /// </summary>
        bool IDisplayHandler.OnConsoleMessage(IWebBrowser chromiumWebBrowser, ConsoleMessageEventArgs consoleMessageArgs)
        {
            return false;
        }
    }
}
