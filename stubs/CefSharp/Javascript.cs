// Stand-in for CefSharp (embedded Chromium): script results and the objects bound for page scripts.
using System.Collections.Generic;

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
    /// Keeps each object registered for page scripts under its name. A name can be registered
    /// once.
    /// </summary>
    public class JavascriptObjectRepository
    {
        private readonly Dictionary<string, object> _objects = new Dictionary<string, object>();

        public JavascriptBindingSettings Settings { get; } = new JavascriptBindingSettings();

        public void Register(string name, object objectToBind, bool isAsync, BindingOptions options)
        {
            _objects.Add(name, objectToBind);
        }
    }
}
