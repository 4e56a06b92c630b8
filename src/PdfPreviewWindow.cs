/*
 * Shows a PDF in a Chromium browser window after downloading it to a local file, instead of
 * loading the authenticated URL directly. The constructor builds the browser and wires its events.
 * Once the browser reports it is initialized, WebViewInitialized marshals back to the window and
 * calls LoadContent, which shows the loading overlay and starts the download. The download
 * callback either reports an error or loads the local file URL. Closing the form disposes the
 * browser and drops the syncer.
 */
using System;
using CefSharp;
using CefSharp.WinForms;
using Desktop.WebViewHandlers;
using System.Threading.Tasks;

namespace Desktop
{
    public partial class PdfPreviewWindow : WebWindow, IKeyboardHandler
    {
        // - FIELDS -
        private readonly ChromiumWebBrowser _webView;
        private Syncer _syncer;
        private string _pdfUrl;
        private string _fileName;
        private bool _loadError;

        // Methods
        public PdfPreviewWindow(Syncer syncer, string pdfUrl, string fileName)
        {
            _syncer = syncer;
            _pdfUrl = pdfUrl;
            _fileName = fileName;

            InitializeComponent();

            // KeyPreview lets the form see keys before its child controls, and Ctrl+W is mapped to
            // CloseWindowCommandHandler in the shared shortcut table.
            KeyPreview = true;
            _keyboardShortcuts[System.Windows.Forms.Keys.W | System.Windows.Forms.Keys.Control] = CloseWindowCommandHandler;

            _webView = new ChromiumWebBrowser();
            _webView.LoadError += OnLoadError;
            _webView.DownloadHandler = new DownloadHandler(_fileName);
            // After each frame load, the overlay is shown only while _loadError is true and is
            // hidden otherwise. The change is marshalled because the event is raised by the
            // browser, not on the window's thread.
            _webView.FrameLoadEnd += (sender, args) => {
                InvokeAsyncIfActive(() =>
                {
                    loading.Visible = _loadError;
                });
            };
            // Content is not loaded in the constructor. The browser must finish initializing
            // first, which raises this event and leads to LoadContent.
            _webView.IsBrowserInitializedChanged += WebViewInitialized;
            _webView.KeyboardHandler = this;
            _webView.Dock = System.Windows.Forms.DockStyle.Fill;

            panel.BackColor = System.Drawing.Color.White;
            panel.Controls.Add(_webView);

            SetupLoading(loading);
            SetupIcon();
        }

        private void WebViewInitialized(object sender, EventArgs e)
        {
            InvokeAsyncIfActive(() =>
            {
                OnWebViewInitialized(_webView);
                LoadContent();
            });
        }

        private void LoadContent()
        {
            // Nothing loads without a URL or a syncer. Because closing sets _syncer to null, a
            // late call made after closing returns here.
            if (string.IsNullOrEmpty(_pdfUrl) || _syncer == null) return;
            Check.MainThread();

            // SetWindowSubtitle is not awaited, so the title may change after the overlay and the
            // download have already started.
            SetWindowSubtitle();

            // Show loading and progress bar
            loading.Visible = true;
            // pdfUrl is the authenticated url we get from the backend. We don't want the webview to draw the pdf
            // directly from this url, since it would end up sharing cookies with the service... figure out local dir,
            // download it to that location, then lead the webview on that.

            Downloader.Delegate callback = delegate(string url, string pdfPath)
            {
                // Hide loading
                loading.Visible = false;

                // download failed
                if (pdfPath == null)
                {
                    // A null pdfPath marks a failed download. The user gets a modal error box and
                    // nothing is loaded.
                    string error = Localization._("We encountered an error downloading the pdf file. There may be a problem with your network connection, or there may be a temporary problem with with the Jaltetra service.");
                    System.Windows.Forms.MessageBox.Show(this, error, Localization._("Service Error"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    return;
                }

                string pdfFileUrl = new System.Uri(pdfPath).AbsoluteUri;
                // The request handler receives the same file URL and is set before Load, so it is
                // in place for that navigation.
                _webView.RequestHandler = new PdfPreviewRequestHandler(pdfFileUrl);
                _webView.Load(pdfFileUrl);
            };
            
            // Do the download.
            BlobDownloader.GetInstance(_syncer).DownloadFileAsync(_pdfUrl, callback);
        }

        /// <summary>
        /// Task.Run moves the call off the calling thread, and InvokeAsyncIfActive then applies the
        /// title on the window. A default title T with file a.pdf gives "T - a.pdf", and an empty
        /// file name leaves just T.
        /// </summary>
        private async void SetWindowSubtitle()
        {
            // Don't call this on the UI Thread.
            await Task.Run(() =>
            {
                // Now do the invokation on our own thread.
                InvokeAsyncIfActive(() =>
                {
                    var windowTitle = GetDefaultWindowTitle();
                    var fileName = string.IsNullOrEmpty(_fileName) ? "" : _fileName;
                    Text = string.IsNullOrEmpty(fileName) ? windowTitle : string.Format("{0} - {1}", windowTitle, fileName);
                });
            });
        }

        private void OnLoadError(object sender, LoadErrorEventArgs e)
        {
            // Load errors are only logged with their URL, code and text; no message is shown to
            // the user here.
            InvokeAsyncIfActive(() =>
            {
                Logging.Error(string.Format("PdfPreviewWindow.OnLoadError('{0}', {1}, '{2}')", e.FailedUrl, e.ErrorCode,
                    e.ErrorText));
            });
        }

        private void PdfPreviewWindow_Load(object sender, EventArgs e)
        {
            OnWindowLoad();
        }

        private void PdfPreviewWindow_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            // Clearing _syncer makes any later LoadContent return early.
            _webView.Dispose();
            _syncer = null;
        }

        bool IKeyboardHandler.OnKeyEvent(IWebBrowser browserControl, IBrowser browser, KeyType type, int windowsKeyCode,
            int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey)
        {
            return false;
        }

        bool IKeyboardHandler.OnPreKeyEvent(IWebBrowser browserControl, IBrowser browser, KeyType type,
            int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut)
        {
            // Keys are checked before the browser handles them, and InvokeKeyHandler's result
            // decides whether the browser still receives the key.
            return InvokeKeyHandler(modifiers, windowsKeyCode);
        }
    }
}
