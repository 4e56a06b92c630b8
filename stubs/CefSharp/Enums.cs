// Stand-in for CefSharp (embedded Chromium): the enumerations the handlers receive or return.
namespace CefSharp
{
    public enum CefReturnValue
    {
        Cancel,
        Continue,
    }

    public enum CefErrorCode
    {
        Aborted,
    }

    public enum WindowOpenDisposition
    {
    }

    public enum KeyType
    {
    }

    [System.Flags]
    public enum CefEventFlags
    {
        ControlDown = 1 << 2,
    }

    public enum CefMenuCommand
    {
    }
}
