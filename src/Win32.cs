/*
 * Declares the Win32 functions as P/Invoke signatures, grouped by the DLL they come from, next to
 * the structures and constants that go with them. The structures use sequential layout, so they
 * marshal field by field into their native shapes. The registered message ids are read once, when
 * the class is first touched. A few managed wrappers, GetWindowText and AppendMenu, adapt the
 * native signatures to plain strings and ints.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Desktop
{
    /// <summary>
    /// The Win32 calls, structures and constants used by the custom window frame, the window
    /// placement code and the messages that one running copy of the app posts to another.
    /// </summary>
    public static class Win32
    {
        /// <summary>
        /// The app's own messages. They are broadcast to every top-level window (HWND_BROADCAST),
        /// so they are registered by name: every process gets the same number for the same name,
        /// and no other program mistakes them for one of its own.
        /// </summary>
        public static readonly int WM_ACTIVATE_JALTETRA = (int)User32.RegisterWindowMessage("WM_ACTIVATE_JALTETRA");
        /// <summary>
        /// These are registered by name in the same way, so another running copy of the app gets
        /// the same numbers for them.
        /// </summary>
        public static readonly int WM_EXIT_JALTETRA = (int)User32.RegisterWindowMessage("WM_EXIT_JALTETRA");
        public static readonly int WM_CRASH_JALTETRA = (int)User32.RegisterWindowMessage("WM_CRASH_JALTETRA");

        /// <summary>
        /// The values are the standard Windows message codes; only the messages the window code
        /// handles are listed.
        /// </summary>
        public enum WindowMessage
        {
            WM_CREATE = 0x0001,
            WM_SETTEXT = 0x000C,
            WM_ERASEBKGND = 0x0014,
            WM_GETMINMAXINFO = 0x0024,
            WM_WINDOWPOSCHANGING = 0x0046,
            WM_WINDOWPOSCHANGED = 0x0047,
            WM_NCCALCSIZE = 0x0083,
            WM_NCHITTEST = 0x0084,
            WM_NCPAINT = 0x0085,
            WM_NCACTIVATE = 0x0086,
            WM_NCMOUSEMOVE = 0x00A0,
            WM_NCLBUTTONDOWN = 0x00A1,
            WM_SYSCOMMAND = 0x0112,
            /// <summary>
            /// WM_MOUSEFIRST has the same value as WM_MOUSEMOVE.
            /// </summary>
            WM_MOUSEFIRST = 0x0200,
            WM_LBUTTONUP = 0x0202,
            WM_CAPTURECHANGED = 0x0215,
            WM_NCMOUSELEAVE = 0x02A2
        }

        /// <summary>
        /// The WM_NCHITTEST results (HT* values). Used like an enum, but it converts to int
        /// implicitly, because caption buttons' codes are compared with the plain int hit test
        /// that a WM_NCLBUTTONDOWN carries in wParam.
        /// </summary>
        public struct NcHitTestResult
        {
            /// <summary>
            /// HTTRANSPARENT lets the hit test fall through to the window beneath within the same
            /// thread.
            /// </summary>
            public static readonly NcHitTestResult HTTRANSPARENT = new NcHitTestResult(-1, "HTTRANSPARENT");
            public static readonly NcHitTestResult HTCLIENT = new NcHitTestResult(1, "HTCLIENT");
            public static readonly NcHitTestResult HTCAPTION = new NcHitTestResult(2, "HTCAPTION");
            public static readonly NcHitTestResult HTMINBUTTON = new NcHitTestResult(8, "HTMINBUTTON");
            public static readonly NcHitTestResult HTMAXBUTTON = new NcHitTestResult(9, "HTMAXBUTTON");
            public static readonly NcHitTestResult HTLEFT = new NcHitTestResult(10, "HTLEFT");
            public static readonly NcHitTestResult HTRIGHT = new NcHitTestResult(11, "HTRIGHT");
            public static readonly NcHitTestResult HTTOP = new NcHitTestResult(12, "HTTOP");
            public static readonly NcHitTestResult HTTOPLEFT = new NcHitTestResult(13, "HTTOPLEFT");
            public static readonly NcHitTestResult HTTOPRIGHT = new NcHitTestResult(14, "HTTOPRIGHT");
            public static readonly NcHitTestResult HTBOTTOM = new NcHitTestResult(15, "HTBOTTOM");
            public static readonly NcHitTestResult HTBOTTOMLEFT = new NcHitTestResult(16, "HTBOTTOMLEFT");
            public static readonly NcHitTestResult HTBOTTOMRIGHT = new NcHitTestResult(17, "HTBOTTOMRIGHT");
            public static readonly NcHitTestResult HTBORDER = new NcHitTestResult(18, "HTBORDER");
            public static readonly NcHitTestResult HTCLOSE = new NcHitTestResult(20, "HTCLOSE");

            /// <summary>
            /// A default(NcHitTestResult) has value 0 (HTNOWHERE) and a null name, so its ToString
            /// gives "0".
            /// </summary>
            private readonly int _value;
            private readonly string _name;

            /// <summary>
            /// The constructor is private, so the listed static fields are the only named values.
            /// </summary>
            private NcHitTestResult(int value, string name)
            {
                _value = value;
                _name = name;
            }

            /// <summary>
            /// For example, HTCLOSE converts to 20, which can be compared directly with a
            /// WM_NCLBUTTONDOWN wParam.
            /// </summary>
            public static implicit operator int(NcHitTestResult result)
            {
                return result._value;
            }

            public override string ToString()
            {
                return _name ?? _value.ToString();
            }
        }

        /// <summary>
        /// WM_SYSCOMMAND commands (SC_* values).
        /// </summary>
        public enum SysCommands
        {
            /// <summary>
            /// Windows uses the low four bits of a WM_SYSCOMMAND wParam itself, so wParam is masked
            /// with 0xFFF0 before it is compared with these values.
            /// </summary>
            MINIMIZE = 0xF020,
            MAXIMIZE = 0xF030,
            CLOSE = 0xF060,
            KEYMENU = 0xF100,
            RESTORE = 0xF120
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int x;
            public int y;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;

            /// <summary>
            /// The arguments are edges, not a size: the rectangle (10, 20, 110, 70) is 100 wide and
            /// 50 high.
            /// </summary>
            public RECT(int left, int top, int right, int bottom)
            {
                this.left = left;
                this.top = top;
                this.right = right;
                this.bottom = bottom;
            }

            /// <summary>
            /// right and bottom lie just outside the rectangle, so the width is a plain difference
            /// with no +1.
            /// </summary>
            public int Width => right - left;
            public int Height => bottom - top;
        }

        /// <summary>
        /// When WM_NCCALCSIZE comes with wParam TRUE, lParam points to this structure. On return,
        /// its first rectangle must hold the client area the handler wants.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct NCCALCSIZE_PARAMS
        {
            public RECT rcNewWindow;
            public RECT rcOldWindow;
            public RECT rcClient;
            public IntPtr lppos;
        }

        /// <summary>
        /// WM_GETMINMAXINFO fills this in; ptMaxSize and ptMaxPosition set the size and position of
        /// the maximized window, and the track sizes set the limits for resizing by drag.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MINMAXINFO
        {
            public POINT ptReserved;
            public POINT ptMaxSize;
            public POINT ptMaxPosition;
            public POINT ptMinTrackSize;
            public POINT ptMaxTrackSize;
        }

        /// <summary>
        /// cbSize must be set to Marshal.SizeOf of this struct (40 bytes) before GetMonitorInfo, or
        /// the call fails. rcWork is the monitor rectangle without the taskbar.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MONITORINFO
        {
            public uint cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public uint dwFlags;
        }

        /// <summary>
        /// The error code of the last call declared with SetLastError (TrackMouseEvent).
        /// </summary>
        public static int GetLastError()
        {
            return Marshal.GetLastWin32Error();
        }

        public static class User32
        {
            /// <summary>
            /// Goes into WINDOWPLACEMENT.showCmd to restore a window as maximized.
            /// </summary>
            public const uint SW_SHOWMAXIMIZED = 3;
            /// <summary>
            /// Passed to PostMessage as the window handle, this value reaches every top-level
            /// window.
            /// </summary>
            public const int HWND_BROADCAST = 0xFFFF;

            /// <summary>
            /// TME_LEAVE together with TME_NONCLIENT asks for a single WM_NCMOUSELEAVE; tracking
            /// stops after it, so it must be armed again for the next one.
            /// </summary>
            public const uint TME_LEAVE = 0x00000002;
            public const uint TME_NONCLIENT = 0x00000010;
            public const uint HOVER_DEFAULT = 0xFFFFFFFF;

            [Flags]
            public enum WindowPlacementFlag : uint
            {
                /// <summary>
                /// Set in WINDOWPLACEMENT.flags so that a minimized window comes back maximized,
                /// not in its normal size.
                /// </summary>
                WPF_RESTORETOMAXIMIZED = 0x0002
            }

            [Flags]
            public enum MenuFlags : uint
            {
                /// <summary>
                /// MF_STRING is zero, so it is the default and changes nothing when combined with
                /// other flags.
                /// </summary>
                MF_STRING = 0x0000,
                MF_GRAYED = 0x0001,
                MF_CHECKED = 0x0008,
                MF_POPUP = 0x0010,
                MF_BYPOSITION = 0x0400,
                MF_SEPARATOR = 0x0800
            }

            /// <summary>
            /// SetWindowPos flags (SWP_* values).
            /// </summary>
            [Flags]
            public enum SWP : uint
            {
                NOSIZE = 0x0001,
                NOMOVE = 0x0002,
                NOZORDER = 0x0004,
                NOACTIVATE = 0x0010,
                FRAMECHANGED = 0x0020,
                NOOWNERZORDER = 0x0200
            }

            [Flags]
            public enum RedrawWindowFlags : uint
            {
                Invalidate = 0x0001,
                UpdateNow = 0x0100,
                Frame = 0x0400
            }

            public enum MonitorOptions : uint
            {
                MONITOR_DEFAULTTONEAREST = 0x00000002
            }

            /// <summary>
            /// length must be set to the struct size (44 bytes) before GetWindowPlacement or
            /// SetWindowPlacement. rcNormalPosition is in workspace coordinates, which exclude the
            /// taskbar.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct WINDOWPLACEMENT
            {
                public uint length;
                public uint flags;
                public uint showCmd;
                public POINT ptMinPosition;
                public POINT ptMaxPosition;
                public RECT rcNormalPosition;
            }

            [StructLayout(LayoutKind.Sequential)]
            public struct TRACKMOUSEEVENT
            {
                /// <summary>
                /// cbSize must hold Marshal.SizeOf of this struct, which depends on the pointer
                /// size of the process.
                /// </summary>
                public uint cbSize;
                public uint dwFlags;
                public IntPtr hwndTrack;
                public uint dwHoverTime;
            }

            /// <summary>
            /// Returning false stops the enumeration early; the delegate must stay referenced until
            /// EnumWindows returns.
            /// </summary>
            public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

            /// <summary>
            /// Gives a number between 0xC000 and 0xFFFF for the name, or 0 if the call fails.
            /// </summary>
            [DllImport("user32.dll", CharSet = CharSet.Unicode)]
            public static extern uint RegisterWindowMessage(string lpString);

            /// <summary>
            /// Queues the message and returns at once without waiting for it to be handled.
            /// </summary>
            [DllImport("user32.dll")]
            public static extern bool PostMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

            [DllImport("user32.dll")]
            public static extern bool SetForegroundWindow(IntPtr hWnd);

            [DllImport("user32.dll")]
            public static extern IntPtr GetForegroundWindow();

            [DllImport("user32.dll")]
            public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

            /// <summary>
            /// The two overloads differ only in whether the process id comes back as int or as
            /// uint.
            /// </summary>
            [DllImport("user32.dll")]
            public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId);

            [DllImport("user32.dll")]
            public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

            [DllImport("user32.dll")]
            public static extern bool GetWindowPlacement(IntPtr hWnd, out WINDOWPLACEMENT lpwndpl);

            [DllImport("user32.dll")]
            public static extern bool SetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT lpwndpl);

            [DllImport("user32.dll")]
            public static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

            [DllImport("user32.dll", CharSet = CharSet.Unicode)]
            private static extern int GetWindowTextLength(IntPtr hWnd);

            [DllImport("user32.dll", CharSet = CharSet.Unicode)]
            private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

            /// <summary>
            /// The window's title; empty when it has none.
            /// </summary>
            public static string GetWindowText(IntPtr hWnd)
            {
                // The +1 leaves room for the terminating null; ToString stops at the text itself,
                // even if the length reported was larger.
                var text = new StringBuilder(GetWindowTextLength(hWnd) + 1);
                GetWindowText(hWnd, text, text.Capacity);
                return text.ToString();
            }

            [DllImport("user32.dll")]
            public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

            [DllImport("user32.dll")]
            public static extern bool RedrawWindow(IntPtr hWnd, IntPtr lprcUpdate, IntPtr hrgnUpdate, uint flags);

            [DllImport("user32.dll")]
            public static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

            [DllImport("user32.dll")]
            public static extern IntPtr GetWindowDC(IntPtr hWnd);

            [DllImport("user32.dll")]
            public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

            /// <summary>
            /// With bRevert false, this returns the window's own copy of the system menu, which can
            /// be changed.
            /// </summary>
            [DllImport("user32.dll")]
            public static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

            [DllImport("user32.dll")]
            public static extern int GetMenuItemCount(IntPtr hMenu);

            /// <summary>
            /// With MF_BYPOSITION, uPosition counts items from 0; any other position goes by
            /// command id.
            /// </summary>
            [DllImport("user32.dll")]
            public static extern bool RemoveMenu(IntPtr hMenu, uint uPosition, uint uFlags);

            [DllImport("user32.dll")]
            public static extern IntPtr CreatePopupMenu();

            [DllImport("user32.dll", CharSet = CharSet.Unicode)]
            private static extern bool AppendMenu(IntPtr hMenu, uint uFlags, IntPtr uIDNewItem, string lpNewItem);

            /// <summary>
            /// Takes the item id (or, with MF_POPUP, the submenu handle) as an int and widens it to
            /// the pointer-sized parameter.
            /// </summary>
            public static bool AppendMenu(IntPtr hMenu, int uFlags, int uIDNewItem, string lpNewItem)
            {
                // For example, MF_POPUP with a submenu handle of 0x1234 passes 0x1234 as the item
                // parameter.
                return AppendMenu(hMenu, (uint)uFlags, new IntPtr(uIDNewItem), lpNewItem);
            }

            [DllImport("user32.dll")]
            public static extern IntPtr SetCapture(IntPtr hWnd);

            [DllImport("user32.dll")]
            public static extern bool ReleaseCapture();

            /// <summary>
            /// SetLastError keeps the failure code, which GetLastError reads.
            /// </summary>
            [DllImport("user32.dll", SetLastError = true)]
            public static extern bool TrackMouseEvent(ref TRACKMOUSEEVENT lpEventTrack);

            /// <summary>
            /// With MONITOR_DEFAULTTONEAREST, a window that is on no monitor still gets the closest
            /// one.
            /// </summary>
            [DllImport("user32.dll")]
            public static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

            [DllImport("user32.dll", CharSet = CharSet.Unicode)]
            public static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

            /// <summary>
            /// Once the call succeeds, the system owns the region, so the caller does not delete
            /// it; a zero region removes the shape.
            /// </summary>
            [DllImport("user32.dll")]
            public static extern int SetWindowRgn(IntPtr hWnd, IntPtr hRgn, bool bRedraw);
        }

        public static class Gdi32
        {
            /// <summary>
            /// The coordinates are relative to the window's top-left corner when the region goes to
            /// SetWindowRgn.
            /// </summary>
            [DllImport("gdi32.dll")]
            public static extern IntPtr CreateRectRgn(int nLeftRect, int nTopRect, int nRightRect, int nBottomRect);
        }

        public static class Kernel32
        {
            public const uint MOVEFILE_DELAY_UNTIL_REBOOT = 0x00000004;

            /// <summary>
            /// Fails if the process already has a console.
            /// </summary>
            [DllImport("kernel32.dll")]
            public static extern bool AllocConsole();

            [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
            public static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, uint dwFlags);
        }

        public static class UxTheme
        {
            /// <summary>
            /// Passing empty strings for both names turns visual styles off for that one window.
            /// </summary>
            [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
            public static extern int SetWindowTheme(IntPtr hWnd, string pszSubAppName, string pszSubIdList);
        }
    }
}
