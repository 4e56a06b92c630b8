// Stand-in for CefSharp (embedded Chromium): the arguments of the browser's events.
using System;

namespace CefSharp
{
    public class LoadErrorEventArgs : EventArgs
    {
        public CefErrorCode ErrorCode { get; }

        public string ErrorText { get; }

        public string FailedUrl { get; }
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
    }

    public class LoadingStateChangedEventArgs : EventArgs
    {
        public bool IsLoading { get; }
    }
}
