// Stand-in for CefSharp (embedded Chromium): the WinForms browser control, which keeps its addresses, zoom and handlers but renders and runs nothing.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CefSharp.WinForms
{
    /// <summary>
    /// No page is loaded or drawn and no script runs. Load adds the address to the history that
    /// Back and Forward move through; the load events are never raised.
    /// </summary>
    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        private readonly RequestContext _requestContext;
        private readonly List<string> _history = new List<string>();
        private int _historyIndex = -1;
        private double _zoomLevel;

        public ChromiumWebBrowser(string address = null, RequestContext requestContext = null)
        {
            _requestContext = requestContext;
            if (!string.IsNullOrEmpty(address))
            {
                Load(address);
            }
        }

        public event EventHandler IsBrowserInitializedChanged;

        public event EventHandler<LoadErrorEventArgs> LoadError;

        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;

        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;

        public IRequestHandler RequestHandler { get; set; }

        public IResourceRequestHandlerFactory ResourceRequestHandlerFactory { get; set; }

        public ILifeSpanHandler LifeSpanHandler { get; set; }

        public IContextMenuHandler MenuHandler { get; set; }

        public IKeyboardHandler KeyboardHandler { get; set; }

        public IDownloadHandler DownloadHandler { get; set; }

        public IDisplayHandler DisplayHandler { get; set; }

        public IRenderProcessMessageHandler RenderProcessMessageHandler { get; set; }

        public JavascriptObjectRepository JavascriptObjectRepository { get; } = new JavascriptObjectRepository();

        public bool CanGoBack => _historyIndex > 0;

        public bool CanGoForward => _historyIndex < _history.Count - 1;

        /// <summary>
        /// The browser counts as initialised once the control has its window handle.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            IsBrowserInitializedChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Drops any forward entries and makes the address the current one.
        /// </summary>
        public void Load(string url)
        {
            _history.RemoveRange(_historyIndex + 1, _history.Count - _historyIndex - 1);
            _history.Add(url);
            _historyIndex = _history.Count - 1;
        }

        public void Back()
        {
            if (CanGoBack)
            {
                _historyIndex--;
            }
        }

        public void Forward()
        {
            if (CanGoForward)
            {
                _historyIndex++;
            }
        }

        public void Reload(bool ignoreCache = false)
        {
        }

        public ICookieManager GetCookieManager()
        {
            return _requestContext != null ? _requestContext.CookieManager : Cef.GetGlobalCookieManager();
        }

        public void SetZoomLevel(double zoomLevel)
        {
            _zoomLevel = zoomLevel;
        }

        public Task<double> GetZoomLevelAsync()
        {
            return Task.FromResult(_zoomLevel);
        }

        public Task<JavascriptResponse> EvaluateScriptAsync(string script)
        {
            return Task.FromResult(new JavascriptResponse(false, "No script engine: the script was not run."));
        }

        public void ExecuteScriptAsync(string script)
        {
        }

        /// <summary>
        /// The editing commands act on a page's selection or focused field; there is none.
        /// </summary>
        public void Cut()
        {
        }

        public void Copy()
        {
        }

        public void Paste()
        {
        }

        public void SelectAll()
        {
        }

        public void ReplaceMisspelling(string word)
        {
        }

        public void AddWordToDictionary(string word)
        {
        }

        public void ShowDevTools()
        {
        }

        /// <summary>
        /// Marks the control as hosting a popup the browser asked for; there is nothing to host.
        /// </summary>
        public void SetAsPopup()
        {
        }
    }
}
