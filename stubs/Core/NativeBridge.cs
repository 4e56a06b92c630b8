// Stand-in for the native sync core's per-window bridge between the page's script and the client.
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;

namespace Desktop
{
    /// <summary>
    /// Created by ApplicationBridge.CreateNativeBridge for one window. Calls towards the page are
    /// sent as "app.desktop.&lt;call&gt;(…)" scripts through ToJsMessageDelegate (base64 UTF-8); they
    /// report false, or are dropped, when no delegate is set or after ShutDown.
    /// </summary>
    public class NativeBridge
    {
        [Flags]
        public enum Modifiers
        {
            None = 0,
            Shift = 1,
            Control = 2,
            Alt = 4,
        }

        public enum KeyboardShortcut
        {
            UNDO,
            REDO,
            OPEN_BELL,
            CLOSE_WINDOW,
        }

        public delegate void Initialize();
        public delegate void ToJsMessage(string messageBase64, bool blocking);
        public delegate void WebSocketMessage(byte[] message);
        public delegate void SignOut(bool deleteDatabase);
        public delegate void SetForegroundObject(string id, string title, bool canGoBack, bool canGoForward);
        public delegate void SetOpenMoleObjectIds(List<string> objectIds);
        public delegate void SetEditorDocument(string id);
        public delegate void LocalHistoryStateChange(bool canUndo, bool canRedo);
        public delegate void OpenLink(string url);
        public delegate void ExportToFile(int requestId, string title, string filetype, string documentId, string secretPath, string tableId, string documentHtml, string printOptions, string printOptionsBinary, string blobIds);
        public delegate void PrintDocument(int requestId, string title, string documentId, string secretPath, string documentHtml, string printOptions, string printOptionsBinary, string blobIds);
        public delegate void ImportFile(int requestId, string folderId);
        public delegate void DownloadFile(string threadId, string secretPath, string hash, string fileName);
        public delegate void OpenWindow(string objectId, string secretPath);
        public delegate string Translate(string message);
        public delegate void UpdateWithHandlerChanges(string js);
        public delegate void SwitchAccount(string userId, string email, string companyId, string multiAccountIdToSet);
        public delegate void Paste();

        public Initialize InitializeDelegate { get; set; }
        public ToJsMessage ToJsMessageDelegate { get; set; }
        public WebSocketMessage WebSocketMessageDelegate { get; set; }
        public SignOut SignOutDelegate { get; set; }
        public SetForegroundObject SetForegroundObjectDelegate { get; set; }
        public SetOpenMoleObjectIds SetOpenMoleObjectIdsDelegate { get; set; }
        public SetEditorDocument SetEditorDocumentDelegate { get; set; }
        public LocalHistoryStateChange LocalHistoryStateChangeDelegate { get; set; }
        public OpenLink OpenLinkDelegate { get; set; }
        public ExportToFile ExportToFileDelegate { get; set; }
        public PrintDocument PrintDocumentDelegate { get; set; }
        public ImportFile ImportFileDelegate { get; set; }
        public DownloadFile DownloadFileDelegate { get; set; }
        public OpenWindow OpenWindowDelegate { get; set; }
        public Translate TranslateDelegate { get; set; }
        public UpdateWithHandlerChanges UpdateWithHandlerChangesDelegate { get; set; }
        public SwitchAccount SwitchAccountDelegate { get; set; }
        public Paste PasteDelegate { get; set; }
        public ApplicationBridge.UpdateLinkedAccount UpdateLinkedAccountDelegate { get; set; }
        public ApplicationBridge.WarnDatabaseWriteError WarnDatabaseWriteErrorDelegate { get; set; }

        private readonly string _userId;
        private readonly IntPtr _hWnd;
        private bool _shutDown;

        internal NativeBridge(string userId, IntPtr hWnd)
        {
            _userId = userId;
            _hWnd = hWnd;
        }

        /// <summary>
        /// The stand-in core has no table of operation names, so the name is the code itself.
        /// </summary>
        public static string FromJsOpName(int code)
        {
            return code.ToString();
        }

        public void jsInitialized()
        {
            InitializeDelegate?.Invoke();
        }

        public void handleMessageBinaryWithCode(byte[] binary, int code)
        {
            Logging.Info($"Bridge ({_userId}, window {_hWnd}) got op {FromJsOpName(code)}, {binary.Length} bytes; the stand-in core does not handle it");
        }

        /// <summary>
        /// A JSON object, so it can be placed in a script as it is.
        /// </summary>
        public string InitOptions(string objectId, string secretPath, bool openSignals, bool openMole,
            bool openCopyTemplateDialog, string openThreadSource)
        {
            return JsonConvert.SerializeObject(new Dictionary<string, object> {
                { "user_id", _userId },
                { "object_id", objectId },
                { "secret_path", secretPath },
                { "open_signals", openSignals },
                { "open_mole", openMole },
                { "open_copy_template_dialog", openCopyTemplateDialog },
                { "open_thread_source", openThreadSource }
            });
        }

        public bool InvokeOp(string name, KeyboardShortcut shortcut, bool blocking = false)
        {
            return SendToJs("invokeOp", blocking, name, shortcut.ToString());
        }

        public void InvokeJsKeyboardShortcut(string key, Modifiers modifiers)
        {
            SendToJs("keyboardShortcut", false, key, (int)modifiers);
        }

        public void PrintedDocument(int requestId, bool success)
        {
            SendToJs("printedDocument", false, requestId, success);
        }

        public void ExportedToFile(int requestId, bool success)
        {
            SendToJs("exportedToFile", false, requestId, success);
        }

        /// <summary>
        /// The service's answer (UTF-8 JSON naming the new document) is passed on as text.
        /// </summary>
        public void ImportedFile(int requestId, byte[] response, bool error)
        {
            SendToJs("importedFile", false, requestId, response == null ? null : Encoding.UTF8.GetString(response), error);
        }

        public void FocusMessage(string messageId)
        {
            SendToJs("focusMessage", false, messageId);
        }

        public void OpenChatMole(string threadId, string messageId)
        {
            SendToJs("openChatMole", false, threadId, messageId);
        }

        public void ShutDown()
        {
            _shutDown = true;
        }

        private bool SendToJs(string function, bool blocking, params object[] args)
        {
            var deliver = ToJsMessageDelegate;
            if (_shutDown || deliver == null)
            {
                Logging.Warn($"Bridge ({_userId}) dropped {function}, no page to send it to");
                return false;
            }
            var arguments = JsonConvert.SerializeObject(args);
            var script = $"app.desktop.{function}.apply(null, {arguments})";
            deliver(Convert.ToBase64String(Encoding.UTF8.GetBytes(script)), blocking);
            return true;
        }
    }
}
