using System;

namespace Desktop
{
    // Why do we need this extra layer between NativeBridge and ChromiumWebBrowser.RegisterAsyncJsObject?
    // The NativeBridge *is* registered and ready to receive messages prior to the browser triggering IRenderProcessHandler.OnWebFrameCreated.
    // However, if we register the NativeBridge directly, CefSharp registers the NativeBridge onto the frame during render frame creation rather than
    // in the renderer main thread init. This means that there isn't asynchronous transfer of the object and thus javascript ends up blocking all
    // subsequent messages sent to the WEB_FRAME in the renderer. To mitigate this CefSharp.ChromiumWebBrowser has a boolean to let us opt out of this
    // behaviour. However, this ends up crashing Jaltetra when the browser navigates to a new page and we re-register the NativeBridge since this occurs on
    // the incorrect thread.
    //
    // To work around this we register this class instead. This is because we cannot be sure on the thread that OnWebFrameCreated will be
    // invoked or be sure be there will only ever be one frame. Thus, we insert this class to act as a proxy to the real NativeBridge.
    //
    // Lifetimes:
    // RegisterAsyncJsObject is lazy so Instance will be null on NativeBridgeWrapper registration. This is so that we match the behaviour of the
    // NativeBridge on browser forced refresh on QA pages.
    // We rely on the android app granularity of the NativeBridge lifetime as that most closely matches ensuring no garbage references are
    // dealt with and will automatically handle navigation and the like. 
    // Since we expect the android app to only be initialised once the lifetimes should not changed here.
    internal class NativeBridgeWrapper
    {
        /// <summary>
        /// May be null: before the bridge is attached and after it is destroyed. Each call checks
        /// it and drops the message with a log line.
        /// </summary>
        internal NativeBridge Instance { get; set; }

        public void jsInitialized()
        {
            if (Instance == null)
            {
                Logging.Info("Dropping jsInitialized(), bridge is destroyed.");
                return;
            }

            Instance.jsInitialized();
        }

        /// <summary>
        /// JavaScript sends the payload as base64 text, which is decoded to bytes here. Invalid
        /// base64 throws FormatException before the null check has any effect on it.
        /// </summary>
        public void handleMessageBinaryWithCode(string binaryString, int code)
        {
            if (Instance == null)
            {
                Logging.Info(String.Format("Dropping handleMessageBinaryWithCode({0}), bridge is destroyed.", NativeBridge.FromJsOpName(code)));
                return;
            }

            // Decoding happens only when a bridge exists, so a dropped message costs no decode.
            var binary = Convert.FromBase64String(binaryString);
            Instance.handleMessageBinaryWithCode(binary, code);
        }
    }
}
