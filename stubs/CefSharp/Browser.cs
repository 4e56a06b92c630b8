// Stand-in for CefSharp (embedded Chromium): browser, frame and request interfaces, and a request that keeps its url, method and headers.
using System.Collections.Specialized;

namespace CefSharp
{
    public interface IWebBrowser
    {
        /// <summary>
        /// The cookie store of the browser's request context, or the global one.
        /// </summary>
        ICookieManager GetCookieManager();
    }

    public interface IBrowser
    {
    }

    public interface IFrame
    {
        string Url { get; }
    }

    public interface IRequest
    {
        string Url { get; set; }

        string Method { get; }

        /// <summary>
        /// A copy: edits reach the request only when the collection is assigned back.
        /// </summary>
        NameValueCollection Headers { get; set; }
    }

    public class Request : IRequest
    {
        private NameValueCollection _headers = new NameValueCollection();

        public string Url { get; set; }

        public string Method { get; set; } = "GET";

        public NameValueCollection Headers
        {
            get { return new NameValueCollection(_headers); }
            set { _headers = new NameValueCollection(value); }
        }
    }

    public interface IBrowserSettings
    {
    }

    public interface IWindowInfo
    {
        int Width { get; }

        int Height { get; }
    }

    public interface IPopupFeatures
    {
    }

    public interface ISslInfo
    {
    }

    public interface IRequestCallback : System.IDisposable
    {
        bool IsDisposed { get; }

        void Continue(bool allow);
    }

    public interface IDomNode
    {
        System.Collections.ObjectModel.ReadOnlyCollection<string> AttributeNames { get; }
    }

    public class JavascriptException
    {
    }
}
