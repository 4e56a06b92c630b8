// Stand-in for CefSharp (embedded Chromium): script results and the registry of objects bound for page scripts.

namespace CefSharp
{
    public class JavascriptResponse
    {
        public JavascriptResponse(bool success, string message)
        {
            Success = success;
            Message = message;
        }

        public bool Success { get; }

        public string Message { get; }
    }

    public class BindingOptions
    {
        public static BindingOptions DefaultBinder { get; } = new BindingOptions();
    }

    public class JavascriptBindingSettings
    {
        public bool LegacyBindingEnabled { get; set; }
    }

    /// <summary>
    /// No page script runs, so registered objects are not kept.
    /// </summary>
    public class JavascriptObjectRepository
    {
        public JavascriptBindingSettings Settings { get; } = new JavascriptBindingSettings();

        public void Register(string name, object objectToBind, bool isAsync, BindingOptions options)
        {
        }
    }
}
