using CefSharp;

namespace Desktop
{
    /// <summary>
    /// The main window's display handler. Every event is left to the browser's default handling.
    /// </summary>
    internal class DisplayHandler : IDisplayHandler
    {
    }
}
