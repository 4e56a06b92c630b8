/*
 * Replaces the standard Windows frame with a self-drawn one: a coloured border and title bar
 * holding back/forward buttons, text menu buttons and minimize/maximize/close. WndProc takes over
 * the non-client messages for layout, hit testing, painting and mouse input. WM_NCCALCSIZE lays
 * out the buttons' Bounds, and hit testing, hover, press and paint all read those Bounds
 * afterwards. _maximized and _maximizedPos are refreshed from window-position and min/max messages
 * and feed every padding and border-width query on _formStyle. When the CompatibilityMode setting
 * is on, the normal frame stays and the visible menu buttons are copied into the system menu
 * instead; their items run when WM_SYSCOMMAND arrives with a matching id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using static Desktop.Win32;
using static Desktop.Win32.NcHitTestResult;
using static Desktop.Win32.Gdi32;
using static Desktop.Win32.User32;

namespace Desktop
{
    /// <summary>
    /// Base window for derived forms, which supply back/forward navigation and build the drop-down
    /// menus; everything else about the frame is handled here.
    /// </summary>
    public abstract class CustomForm : Form
    {
        /// <summary>
        /// Identifies which drop-down a caption button opens; it is passed to CreateMenu and is
        /// also the key that separates menu buttons from plain buttons.
        /// </summary>
        public enum Menus
        {
            /// <summary>
            /// Buttons with None open no menu: they are pressed and released like ordinary buttons
            /// and are left out of the compatibility system menu.
            /// </summary>
            None,
            File,
            Edit,
            View,
            Window,
            Help,
            Debug
        }

        /// <summary>
        /// Sentinel compared by reference: menu items whose Tag is this exact object are left out
        /// when menus are copied into the system menu.
        /// </summary>
        public static readonly object DisableSystemMenuTag = new object();

        public static readonly Color ColorBorder = ColorTranslator.FromHtml("#ff3d87f5");
        public static readonly Color ColorBorderInactive = ColorTranslator.FromHtml("#ffaaaaaa");
        /// <summary>
        /// The active title bar uses the same colour as the active border, so an active frame is
        /// drawn in one solid colour.
        /// </summary>
        public static readonly Color ColorTitleBar = ColorBorder;
        public static readonly Color ColorTitleBarHover = ColorTranslator.FromHtml("#ff70a5d1");
        public static readonly Color ColorTitleBarActive = ColorTranslator.FromHtml("#ff1d5e93");
        public static readonly Color ColorTitleText = ColorTranslator.FromHtml("#ffffffff");
        public static readonly Color ColorCloseHover = ColorTranslator.FromHtml("#ffe81123");
        public static readonly Color ColorCloseActive = ColorTranslator.FromHtml("#fff1707a");

        /// <summary>
        /// Read once per form in the constructor, so a changed setting only affects forms created
        /// afterwards.
        /// </summary>
        private readonly bool _compatibilityMode;
        /// <summary>
        /// System-menu positions of the items this class appended, in append order, so
        /// RefreshSystemMenu can remove exactly those items on the next rebuild.
        /// </summary>
        private readonly List<uint> _compatibilityModePositions;
        /// <summary>
        /// Maps each system-menu command id (counting up from 100) to the PerformClick of the
        /// MenuItem it was copied from.
        /// </summary>
        private readonly Dictionary<int, Action> _compatibilityModeActions;

        /// <summary>
        /// Navigation and left lists are laid out from the left border onwards, and the right list
        /// from the right border inwards.
        /// </summary>
        private readonly List<CaptionButton> _navigationButtons = new List<CaptionButton>();
        private readonly List<CaptionButton> _leftCaptionButtons = new List<CaptionButton>();
        private readonly List<CaptionButton> _rightCaptionButtons = new List<CaptionButton>();
        /// <summary>
        /// Every button in creation order: back, forward, the six menu buttons, then minimize,
        /// maximize, close. Hit testing returns the first visible match in this order, and painting
        /// follows it.
        /// </summary>
        private readonly List<CaptionButton> _captionButtons = new List<CaptionButton>();

        /// <summary>
        /// Stays null until the constructor assigns it, and CreateFormStyle forces the handle to
        /// exist, so messages handled during that creation see null and fall back to defaults.
        /// </summary>
        private readonly FormStyle _formStyle;

        private readonly CaptionButton _backButton;
        private readonly CaptionButton _forwardButton;

        private readonly CaptionButton _fileButton;
        private readonly CaptionButton _editButton;
        private readonly CaptionButton _viewButton;
        private readonly CaptionButton _windowButton;
        private readonly CaptionButton _helpButton;
        private readonly CaptionButton _debugButton;
        private readonly CaptionButton _minimizeButton;
        private readonly CaptionButton _maximizeButton;
        private readonly CaptionButton _closeButton;

        /// <summary>
        /// The plain button that took mouse capture on a non-client press; it is cleared on release
        /// or when capture changes.
        /// </summary>
        private CaptionButton _capturedButton;
        /// <summary>
        /// The menu button whose drop-down closed most recently and when it closed, used to ignore
        /// the click that closing the menu produces.
        /// </summary>
        private Tuple<CaptionButton, DateTime> _collapsedButton;

        /// <summary>
        /// ptMaxPosition as reported by the last WM_GETMINMAXINFO; its negation positions the
        /// clipping region of a maximized window.
        /// </summary>
        private POINT _maximizedPos;
        /// <summary>
        /// Boxed bool that is null until UpdateWindowRegion first runs, so that first run always
        /// applies or clears the region; it is also handed to FormStyle for padding and border
        /// sizes.
        /// </summary>
        private object _maximized;

        protected abstract void GoBack();
        protected abstract void GoForward();
        /// <summary>
        /// Called every time a drop-down opens and on every system-menu rebuild, so the result
        /// reflects the menu state at that moment.
        /// </summary>
        protected abstract ContextMenu CreateMenu(Menus menu);

        protected CustomForm()
        {
            // Read before CreateFormStyle forces handle creation, because OnHandleCreated and
            // WndProc consult it during that creation.
            _compatibilityMode = Properties.Settings.Default.CompatibilityMode;
            _compatibilityModePositions = new List<uint>();
            _compatibilityModeActions = new Dictionary<int, Action>();

            // Creating the graphics creates the window handle, so WM_CREATE and the first
            // WM_NCCALCSIZE run here while _formStyle is still null.
            _formStyle = CreateFormStyle();

            // HTBORDER makes the hit test report a non-draggable border rather than caption, and
            // the same code comes back in WM_NCLBUTTONDOWN where OnNonClientMouseDown matches it.
            _backButton = new CaptionButton
            {
                Visible = true,
                HitTestCode = HTBORDER,
                OnClick = () => GoBack()
            };
            _navigationButtons.Add(_backButton);
            _captionButtons.Add(_backButton);

            _forwardButton = new CaptionButton
            {
                Visible = true,
                HitTestCode = HTBORDER,
                OnClick = () => GoForward()
            };
            _navigationButtons.Add(_forwardButton);
            _captionButtons.Add(_forwardButton);

            // Menu buttons start hidden and appear when EnableMenuButtons is called; Help is the
            // only one visible from the start.
            _fileButton = new CaptionButton
            {
                Visible = false,
                Text = Localization._("File"),
                HitTestCode = HTBORDER,
                Menu = Menus.File,
                OnClick = () => ShowMenu(_fileButton)
            };
            _leftCaptionButtons.Add(_fileButton);
            _captionButtons.Add(_fileButton);

            _editButton = new CaptionButton
            {
                Visible = false,
                Text = Localization._("Edit"),
                HitTestCode = HTBORDER,
                Menu = Menus.Edit,
                OnClick = () => ShowMenu(_editButton)
            };
            _leftCaptionButtons.Add(_editButton);
            _captionButtons.Add(_editButton);

            _viewButton = new CaptionButton
            {
                Visible = false,
                Text = Localization._("View"),
                HitTestCode = HTBORDER,
                Menu = Menus.View,
                OnClick = () => ShowMenu(_viewButton)
            };
            _leftCaptionButtons.Add(_viewButton);
            _captionButtons.Add(_viewButton);

            _windowButton = new CaptionButton
            {
                Visible = false,
                Text = Localization._("Window [menu bar item]"),
                HitTestCode = HTBORDER,
                Menu = Menus.Window,
                OnClick = () => ShowMenu(_windowButton)
            };
            _leftCaptionButtons.Add(_windowButton);
            _captionButtons.Add(_windowButton);

            _helpButton = new CaptionButton
            {
                Visible = true,
                Text = Localization._("Help"),
                HitTestCode = HTBORDER,
                Menu = Menus.Help,
                OnClick = () => ShowMenu(_helpButton)
            };
            _leftCaptionButtons.Add(_helpButton);
            _captionButtons.Add(_helpButton);

            // Shown when the ShowDebugMenu setting is on or the account is not an end user;
            // EnableMenuButtons never changes it.
            _debugButton = new CaptionButton
            {
                Visible = Properties.Settings.Default.ShowDebugMenu || !Accounts.IsEndUser(),
                Text = "Debug",
                HitTestCode = HTBORDER,
                Menu = Menus.Debug,
                OnClick = () => ShowMenu(_debugButton)
            };
            _leftCaptionButtons.Add(_debugButton);
            _captionButtons.Add(_debugButton);

            // Enabled copies MinimizeBox as it is during construction; the click posts
            // WM_SYSCOMMAND so the system performs the minimize.
            _minimizeButton = new CaptionButton
            {
                Enabled = MinimizeBox,
                HitTestCode = HTMINBUTTON,
                OnClick = () => User32.PostMessage(Handle, (int)WindowMessage.WM_SYSCOMMAND, (IntPtr)SysCommands.MINIMIZE, IntPtr.Zero)
            };
            _rightCaptionButtons.Add(_minimizeButton);
            _captionButtons.Add(_minimizeButton);

            _maximizeButton = new CaptionButton
            {
                Enabled = MaximizeBox,
                HitTestCode = HTMAXBUTTON,
                OnClick = () =>
                {
                    // Decided at click time, so the same button toggles between maximize and
                    // restore.
                    var code = WindowState == FormWindowState.Maximized
                        ? SysCommands.RESTORE
                        : SysCommands.MAXIMIZE;
                    User32.PostMessage(Handle, (int)WindowMessage.WM_SYSCOMMAND, (IntPtr)code, IntPtr.Zero);
                }
            };
            _rightCaptionButtons.Add(_maximizeButton);
            _captionButtons.Add(_maximizeButton);

            _closeButton = new CaptionButton
            {
                HitTestCode = HTCLOSE,
                OnClick = () => User32.PostMessage(Handle, (int)WindowMessage.WM_SYSCOMMAND, (IntPtr)SysCommands.CLOSE, IntPtr.Zero)
            };
            _rightCaptionButtons.Add(_closeButton);
            _captionButtons.Add(_closeButton);

            // Minimize and maximize are shown together if either is enabled and hidden together
            // otherwise; for example MinimizeBox false with MaximizeBox true shows both, with
            // minimize disabled.
            _minimizeButton.Visible = _maximizeButton.Visible = _maximizeButton.Enabled | _minimizeButton.Enabled;
            // Needs _formStyle, so it runs only after CreateFormStyle has returned.
            UpdateButtonAppearance();
            // The handle already exists, so this forces a fresh WM_NCCALCSIZE now that _formStyle
            // is set, which gives the buttons their first real Bounds.
            InvalidateWindow();

            // Does nothing outside compatibility mode; in that mode it copies the initially
            // visible menu buttons into the system menu.
            RefreshSystemMenu();
        }

        protected void UpdateCanGoBack(bool canGoBack)
        {
            _backButton.Enabled = canGoBack;
            // Repaints only this button straight into the window DC so the enabled look changes
            // without repainting the whole frame.
            DrawButton(_backButton);
        }

        protected void UpdateCanGoForward(bool canGoForward)
        {
            _forwardButton.Enabled = canGoForward;
            DrawButton(_forwardButton);
        }

        /// <summary>
        /// Rebuilds the appended part of the system menu from scratch each call: previously added
        /// items are removed, then one popup per visible menu button is added with its items
        /// copied.
        /// </summary>
        protected void RefreshSystemMenu()
        {
            if (!_compatibilityMode)
                return;

            // With false, GetSystemMenu returns the window's own copy of the system menu, which is
            // the one changed here.
            var menu = GetSystemMenu(Handle, false);

            // Ordered deletion for compatibility:
            // MenuStrip and SystemMenu seem to share some memory
            foreach (var i in _compatibilityModePositions.AsEnumerable().Reverse())
                RemoveMenu(menu, i, (uint)MenuFlags.MF_BYPOSITION);

            // Old ids are dropped together with their items, so ids restart at 100 and a stale
            // command id finds no action.
            _compatibilityModePositions.Clear();
            _compatibilityModeActions.Clear();

            // Add temp items
            int id = 100;
            // A single separator goes in before the first copied popup; if no menu button is
            // visible, nothing is added at all.
            bool beforeFirst = true;
            foreach (var b in _navigationButtons.Concat(_leftCaptionButtons))
            {
                // Buttons without a menu, such as back and forward, get no popup.
                if (!b.Visible || b.Menu == Menus.None)
                    continue;

                if (beforeFirst)
                {
                    // The item count before appending is the index the new item will get, which is
                    // what RemoveMenu with MF_BYPOSITION needs later.
                    _compatibilityModePositions.Add((uint)GetMenuItemCount(menu));
                    AppendMenu(menu, (int)MenuFlags.MF_SEPARATOR, 0, string.Empty);
                    beforeFirst = false;
                }

                var subMenu = CreatePopupMenu();

                _compatibilityModePositions.Add((uint)GetMenuItemCount(menu));
                // For MF_POPUP the id argument carries the submenu handle, and the button's Text
                // becomes the popup's label.
                AppendMenu(menu, (int)(MenuFlags.MF_POPUP), subMenu.ToInt32(), b.Text);

                // Only the direct items of the freshly created menu are copied; the submenus of
                // those items are not walked.
                foreach (var item in CreateMenu(b.Menu).MenuItems.Cast<MenuItem>())
                {
                    if (item.Tag == DisableSystemMenuTag)
                    {
                        continue;
                    }
                    // A MenuItem whose text is a single dash is how WinForms marks a separator, so
                    // it becomes a native separator with no id.
                    if (item.Text == "-")
                    {
                        AppendMenu(subMenu, (int)MenuFlags.MF_SEPARATOR, 0, string.Empty);
                    }
                    else
                    {
                        // The id given to AppendMenu is the value WM_SYSCOMMAND later carries in
                        // wParam, which OnCompatibilitySystemCommand looks up here.
                        _compatibilityModeActions[id] = item.PerformClick;

                        // Checked and enabled states are captured at rebuild time; later changes
                        // show only after the next RefreshSystemMenu.
                        int flag = (int)MenuFlags.MF_STRING;
                        if (item.Checked)
                            flag |= (int)MenuFlags.MF_CHECKED;
                        if (!item.Enabled)
                            flag |= (int)MenuFlags.MF_GRAYED;

                        AppendMenu(subMenu, flag, id, item.Text);
                        id++;
                    }
                }
            }
        }

        /// <summary>
        /// Shows File, Edit, View, Window and Help, leaving Debug as it is, then forces a frame
        /// recalculation so the new buttons get Bounds, and mirrors them into the system menu in
        /// compatibility mode.
        /// </summary>
        protected void EnableMenuButtons()
        {
            // Everything but debug
            foreach (var b in _leftCaptionButtons.Where(b => b != _debugButton))
                b.Visible = true;
            InvalidateWindow();
            RefreshSystemMenu();
        }

        /// <summary>
        /// Only ever turns the Debug button on, and only when the account is not an end user; it
        /// never hides it.
        /// </summary>
        public void UpdateWindowButtons()
        {
            if (!Accounts.IsEndUser() && !_debugButton.Visible)
            {
                _debugButton.Visible = true;
                InvalidateWindow();
            }
        }

        private void ShowMenu(CaptionButton button)
        {
            // Assigning Form.ContextMenu replaces any previous menu; the Tag lets
            // ContextMenu_Collapse find which button to reset.
            ContextMenu = CreateMenu(button.Menu);
            ContextMenu.Tag = button;

            // Removing before adding keeps the handler attached once even if CreateMenu hands back
            // a menu instance it already returned before.
            ContextMenu.Collapse -= ContextMenu_Collapse;
            ContextMenu.Collapse += ContextMenu_Collapse;

            // Show takes client coordinates while Bounds are window coordinates, so the left
            // padding is subtracted; a button at window x 40 with left padding 3 opens its menu at
            // client x 37, and y 0 is just below the title bar.
            var translatedX = button.Bounds.Left - _formStyle.ClientAreaPadding(_maximized, _maximizedPos).Left;
            ContextMenu.Show(this, new Point(translatedX, 0));
        }

        private void ContextMenu_Collapse(object sender, EventArgs e)
        {
            var menu = (ContextMenu) sender;
            var button = (CaptionButton)menu.Tag;

            // The time stamp lets OnNonClientMouseDown ignore a press on this same button within
            // 100 ms of closing.
            _collapsedButton = Tuple.Create(button, DateTime.Now);

            // Moves the button out of Expanded so the next press can open the menu again.
            button.State = CaptionButtonState.Normal;
            DrawButton(button);
        }

        private FormStyle CreateFormStyle()
        {
             using (var graphics = CreateGraphics())
                return CreateFormStyle(graphics);
        }

        private FormStyle CreateFormStyle(Graphics graphics)
        {
            // Sizes are given in device-independent units and converted to pixels for the current
            // DPI.
            var borderWidth = Scaling.Dp2Px(3f, graphics);
            var titleHeight = Scaling.Dp2Px(25f, graphics);
            // Buttons are four thirds as wide as the title bar is tall, using integer division: a
            // 30 px title gives 40 x 30 buttons.
            var buttonSize = new Size(titleHeight * 4 / 3, titleHeight);

            var formStyle = new FormStyle(buttonSize)
            {
                RawBorderWidth = borderWidth,
                TitleHeight = titleHeight,
                SizingBorderWidth = Scaling.Dp2Px(3f, graphics),
                SizingCornerOffset = Scaling.Dp2Px(16f, graphics),

                MenuButton =
                {
                    Size = buttonSize
                },

                CloseButton =
                {
                    Size = buttonSize,
                    Image1X = Properties.Resources.close,
                    Image2X = Properties.Resources.close_2x,
                    HoverState =
                    {
                        Background = ColorCloseHover,
                        Alpha = 1.0f
                    },
                    ActiveState =
                    {
                        Background = ColorCloseActive,
                        Alpha = 1.0f
                    }
                },

                MaximizeButton =
                {
                    Size = buttonSize,
                    Image1X = Properties.Resources.maximize,
                    Image2X = Properties.Resources.maximize_2x
                },

                MinimizeButton =
                {
                    Size = buttonSize,
                    Image1X = Properties.Resources.minimize,
                    Image2X = Properties.Resources.minimize_2x
                },

                RestoreButton =
                {
                    Size = buttonSize,
                    Image1X = Properties.Resources.restore,
                    Image2X = Properties.Resources.restore_2x
                },

                TitleColor = ColorTitleText,
                TitleFont = new Font("Segoe UI", 11f),
                TitlePadding = Scaling.Dp2Px(new Padding(6, 0, 6, 0), this)
            };

            return formStyle;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            // In compatibility mode the theme is left in place so the standard frame is drawn
            // normally.
            if (_compatibilityMode)
            {
                base.OnHandleCreated(e);
                return;
            }
            // Removes the UxTheme black context menu, and Light theme rendering
            // of minimize/maximize/close buttons
            UxTheme.SetWindowTheme(Handle, "", "");

            base.OnHandleCreated(e);
        }

        /// <summary>
        /// Custom-frame dispatch: each non-client message listed in the switch goes to its handler,
        /// everything else to the base class. The keyboard system-menu command is swallowed in both
        /// modes.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            var msg = (WindowMessage)m.Msg;

            // Disable system menu
            // Need to do it here to prevent UxTheme from creating
            // another one
            if (msg == WindowMessage.WM_SYSCOMMAND &&
                m.WParam == (IntPtr)SysCommands.KEYMENU && 
                m.LParam == IntPtr.Zero)
            {
                m.Result = IntPtr.Zero;
                return;
            }

            if (_compatibilityMode)
            {
                // The command is only observed here; it still reaches base.WndProc, so minimize,
                // maximize, close and other standard commands keep working.
                if (msg == WindowMessage.WM_SYSCOMMAND)
                {
                    OnCompatibilitySystemCommand(m.WParam.ToInt32());
                }
                base.WndProc(ref m);
                return;
            }

            switch (msg)
            {
            case WindowMessage.WM_CREATE:
            {
                WmCreate(ref m);
                break;
            }

            case WindowMessage.WM_NCCALCSIZE:
            {
                WmNcCalcSize(ref m);
                break;
            }

            case WindowMessage.WM_NCHITTEST:
            {
                WmNcHitTest(ref m);
                break;
            }

            case WindowMessage.WM_NCPAINT:
            {
                WmNcPaint(ref m);
                break;
            }

            case WindowMessage.WM_NCACTIVATE:
            {
                WmNcActivate(ref m);
                break;
            }

            case WindowMessage.WM_SETTEXT:
            {
                WmSetText(ref m);
                break;
            }

            case WindowMessage.WM_NCMOUSEMOVE:
            {
                WmNcMouseMove(ref m);
                break;
            }

            case WindowMessage.WM_NCMOUSELEAVE:
            {
                WmNcMouseLeave(ref m);
                break;
            }

            case WindowMessage.WM_NCLBUTTONDOWN:
            {
                WmNclButtonDown(ref m);
                break;
            }

            case WindowMessage.WM_WINDOWPOSCHANGING:
            {
                WmWindowPosChanging(ref m);
                break;
            }

            case WindowMessage.WM_WINDOWPOSCHANGED:
            {
                WmWindowPosChanged(ref m);
                break;
            }

            case WindowMessage.WM_GETMINMAXINFO:
            {
                WmGetMinMaxInfo(ref m);
                break;
            }

            case WindowMessage.WM_ERASEBKGND:
            {
                WmEraseBkgnd(ref m);
                break;
            }

            case WindowMessage.WM_CAPTURECHANGED:
            {
                WmCaptureChanged(ref m);
                break;
            }

            // WM_MOUSEFIRST has the same value as WM_MOUSEMOVE, so this case handles client mouse
            // moves while a button holds capture.
            case WindowMessage.WM_MOUSEFIRST:
            {
                WmMouseMove(ref m);
                break;
            }

            case WindowMessage.WM_LBUTTONUP:
            {
                WmLButtonUp(ref m);
                break;
            }

            default:
            {
                base.WndProc(ref m);
                break;
            }
            }
        }

        /// <summary>
        /// Runs the copied menu item's PerformClick when the command id belongs to one of the items
        /// added by RefreshSystemMenu.
        /// </summary>
        private void OnCompatibilitySystemCommand(int id)
        {
            // Using TryGetValue because there are also
            // commands for Minimize (SC_MINIMIZE), Maximize (SC_MAXIMIZE)
            // and Close (SC_CLOSE) - and we don't manage these as menu items.
            Action action;
            if (_compatibilityModeActions.TryGetValue(id, out action))
            {
                action();
            }
        }

        private void WmCaptureChanged(ref Message m)
        {
            // Capture was taken away, so further client mouse messages must not be treated as a
            // button drag; the button's drawn state is left as it is.
            _capturedButton = null;
            base.WndProc(ref m);
        }

        /// <summary>
        /// While a plain button holds capture, moves arrive as client messages; the button turns
        /// Pressed when the pointer is back over it and Normal when it leaves, without calling the
        /// base handler.
        /// </summary>
        private void WmMouseMove(ref Message m)
        {
            var button = _capturedButton;
            if (button == null || button.State == CaptionButtonState.Expanded)
            {
                base.WndProc(ref m);
                return;
            }
            
            // The client coordinates packed into lParam are converted to screen and then to window
            // coordinates, the space that Bounds uses.
            var p = PointToWindow(PointToScreen(new Point((int)m.LParam)));
            if (button.Bounds.Contains(p))
            {
                if (button.State == CaptionButtonState.Normal)
                {
                    button.State = CaptionButtonState.Pressed;
                    DrawButton(button);
                }
            }
            else if (button.State == CaptionButtonState.Pressed)
            {
                button.State = CaptionButtonState.Normal;
                DrawButton(button);
            }
        }

        /// <summary>
        /// Fires OnClick only when the release happens over the captured button, so pressing and
        /// dragging off cancels the click; capture is released either way.
        /// </summary>
        private void WmLButtonUp(ref Message m)
        {
            var button = _capturedButton;
            if (button == null || button.State == CaptionButtonState.Expanded)
            {
                base.WndProc(ref m);
                return;
            }

            var p = PointToWindow(PointToScreen(new Point((int)m.LParam)));
            if (button.Bounds.Contains(p))
            {
                button.OnClick();
            }

            if (button.State == CaptionButtonState.Pressed)
            {
                button.State = CaptionButtonState.Normal;
                DrawButton(button);
            }

            _capturedButton = null;
            ReleaseCapture();
        }

        /// <summary>
        /// Repositions the window to its own rectangle with SWP_FRAMECHANGED, which only makes the
        /// system send WM_NCCALCSIZE so the custom frame size takes effect from the start.
        /// </summary>
        private void WmCreate(ref Message m)
        {
            GetWindowRect(Handle, out var windowRect);
            const uint flags =
                // We just want to trigger a WM_NCCALCSIZE
                (uint)SWP.FRAMECHANGED;
            SetWindowPos(Handle, IntPtr.Zero, windowRect.left, windowRect.top, windowRect.Width, windowRect.Height, flags);
            m.Result = IntPtr.Zero;
            base.WndProc(ref m);
        }

        /// <summary>
        /// The base handler is never called, so the client rectangle comes only from FormStyle's
        /// padding. With wParam 0, lParam is a RECT; with 1, it is NCCALCSIZE_PARAMS whose first
        /// rectangle holds the proposed window rect and must come back as the client rect.
        /// </summary>
        private void WmNcCalcSize(ref Message m)
        {
            if (m.WParam == IntPtr.Zero)
            {
                var bounds = (RECT)m.GetLParam(typeof (RECT));
                OnNonClientAreaCalcSize(ref bounds, true);
                Marshal.StructureToPtr(bounds, m.LParam, false);
            }
            else if (m.WParam == (IntPtr)1)
            {
                var res = ((NCCALCSIZE_PARAMS)m.GetLParam(typeof(NCCALCSIZE_PARAMS)));
                var bounds = res.rcNewWindow;
                // Passing true also lays out the caption buttons against the proposed window
                // width, so they move whenever the window is resized.
                OnNonClientAreaCalcSize(ref bounds, true);
                res.rcNewWindow = bounds;
                Marshal.StructureToPtr(res, m.LParam, false);
            }

            m.Result = IntPtr.Zero;
        }
        
        private void WmNcHitTest(ref Message m)
        {
            // lParam carries screen coordinates, which PointToWindow turns into window-relative
            // ones for OnNonClientAreaHitTest.
            var winPoint = new Point(m.LParam.ToInt32());
            var clientPoint = PointToWindow(winPoint);
            m.Result = new IntPtr(OnNonClientAreaHitTest(clientPoint));
        }
        
        private void WmNcPaint(ref Message msg)
        {
            // wParam is the update region handle, or 1 for the whole frame; the frame is drawn
            // active only when this window is in the foreground.
            PaintNonClientArea(msg.HWnd, msg.WParam, Handle == GetForegroundWindow());
            msg.Result = (IntPtr)1;
        }

        private void WmNcActivate(ref Message msg)
        {
            // See http://stackoverflow.com/questions/19489255/aicnm-msg-wm-ncactivate-on-top-level-window-is-the-wparam-hide-flashing-undocu
            var active = msg.WParam == (IntPtr)1;

            // A minimized window keeps default handling, since the custom frame is not visible
            // then.
            if (WindowState == FormWindowState.Minimized)
            {
                DefWndProc(ref msg);
                return;
            }

            // Repaints the whole frame in the new state; returning 1 lets the activation change go
            // ahead.
            PaintNonClientArea(msg.HWnd, (IntPtr)1, active);
            msg.Result = (IntPtr)1;
        }

        private void WmSetText(ref Message msg)
        {
            // Default handling stores the new text first; the frame is painted afterwards, on top
            // of anything the default processing drew.
            DefWndProc(ref msg);

            PaintNonClientArea(msg.HWnd, (IntPtr)1, Handle == GetForegroundWindow());
        }

        private void WmEraseBkgnd(ref Message m)
        {
            base.WndProc(ref m);
            // Keeps the maximize/restore glyph in sync with WindowState.
            UpdateWindowState();

        }

        private void WmWindowPosChanging(ref Message m)
        {
            base.WndProc(ref m);
            // Runs after base processing, so GetWindowPlacement in UpdateWindowRegion sees the new
            // placement.
            UpdateWindowRegion();
            m.Result = IntPtr.Zero;
        }
        /// <summary>
        /// Clips a maximized window to the size of its monitor's work area and removes the clip
        /// otherwise, working only when the maximized state changes. With ptMaxPosition (-8,-8) and
        /// a 1920x1040 work area, the region is (8,8)-(1928,1048) in window coordinates.
        /// </summary>
        private void UpdateWindowRegion()
        {
            var placement = new WINDOWPLACEMENT();
            // WINDOWPLACEMENT requires its length field set before GetWindowPlacement is called.
            placement.length = (uint)Marshal.SizeOf(placement);
            GetWindowPlacement(Handle, out placement);
            var maximized = placement.showCmd == SW_SHOWMAXIMIZED;
            // _maximized holds a boxed bool, so Convert.ToBoolean unboxes it for the comparison.
            if (_maximized != null && Convert.ToBoolean(_maximized) == maximized)
                return;

            _maximized = maximized;
            if (maximized)
            {
                var monitor = MonitorFromWindow(Handle, (uint)MonitorOptions.MONITOR_DEFAULTTONEAREST);
                if (monitor == IntPtr.Zero)
                {
                    Logging.Error("Could not get monitor for window.");
                    return;
                }

                var info = new MONITORINFO();
                info.cbSize = (uint)Marshal.SizeOf(typeof(MONITORINFO));
                if (!GetMonitorInfo(monitor, ref info))
                {
                    Logging.Error("Could not get monitor info for window.");
                    return;
                }

                var region = CreateRectRgn(-_maximizedPos.x, -_maximizedPos.y,
                    info.rcWork.Width - _maximizedPos.x, info.rcWork.Height - _maximizedPos.y);

                // After SetWindowRgn succeeds the system owns the region handle, so it is not
                // deleted here.
                SetWindowRgn(Handle, region, true);
            }
            else
                SetWindowRgn(Handle, IntPtr.Zero, false);
        }

        private void WmWindowPosChanged(ref Message m)
        {
            base.WndProc(ref m);
            UpdateWindowState();
        }

        private void WmGetMinMaxInfo(ref Message m)
        {
            // The base handler fills in the defaults first; the structure is only read, so the
            // system's maximized position and size are not changed.
            base.WndProc(ref m);

            var minMaxInfo = (MINMAXINFO)m.GetLParam(typeof (MINMAXINFO));
            _maximizedPos = minMaxInfo.ptMaxPosition;
        }

        public Point PointToWindow(Point screenPoint)
        {
            // For a top-level form Location is the window's top-left corner in screen coordinates,
            // so this gives window-relative coordinates.
            return new Point(screenPoint.X - Location.X, screenPoint.Y - Location.Y);
        }

        protected override void SetClientSizeCore(int x, int y)
        {
            if (_compatibilityMode)
            {
                base.SetClientSizeCore(x, y);
                return;
            }
            // Update Size
            Size = SizeFromClientSize(x, y, true);

            // Update ClientSize
            UpdateBounds(Location.X, Location.Y, Size.Width, Size.Height,
                x, y);
        }

        /// <summary>
        /// Measures the frame by running the client calculation on a 1000x1000 probe rectangle.
        /// With padding left 3, top 28, right 3, bottom 3 the probe shrinks to 994x969, so a client
        /// size of 800x600 needs a window size of 806x631.
        /// </summary>
        private Size SizeFromClientSize(int x, int y, bool updatebuttons)
        {
            // Calculate the diff between ClientSize and size
            var rt = new RECT(0, 0, 1000, 1000);
            OnNonClientAreaCalcSize(ref rt, updatebuttons);

            return new Size(
                width: x + (1000 - rt.Width),
                height: y + (1000 - rt.Height)
                );
        }

        protected override Size SizeFromClientSize(Size clientSize)
        {
            if (_compatibilityMode)
            {
                return base.SizeFromClientSize(clientSize);
            }
            // Passing false keeps this public size query from moving the caption buttons.
            return SizeFromClientSize(clientSize.Width, clientSize.Height, false);
        }

        /// <summary>
        /// Tests in order: visible buttons, left edge, right edge, top edge, bottom edge, caption
        /// band, remaining padding as border, else client. With SizingBorderWidth 3 and
        /// SizingCornerOffset 16, the point (2,10) gives HTTOPLEFT, (2,100) in a 500-high window
        /// gives HTLEFT, and (10,2) also gives HTTOPLEFT.
        /// </summary>
        private int OnNonClientAreaHitTest(Point p)
        {
            // During handle creation the style is not set yet, so the whole window counts as
            // client area.
            if (_formStyle == null)
                return (int)HTCLIENT;

            foreach (var button in _captionButtons)
            {
                if (!button.Visible)
                    continue;

                var bound = button.Bounds;
                // Only visible buttons with a positive hit-test code are matched, and the first in
                // _captionButtons order wins.
                if (bound.Contains(p) && button.HitTestCode > 0)
                    return (int)button.HitTestCode;
            }

            if (p.X <= _formStyle.SizingBorderWidth)
            {
                if (p.Y <= _formStyle.SizingCornerOffset)
                    return (int)HTTOPLEFT;

                if (p.Y >= Height - _formStyle.SizingCornerOffset)
                    return (int)HTBOTTOMLEFT;

                return (int)HTLEFT;
            }

            if (p.X >= Width - _formStyle.SizingBorderWidth)
            {
                if (p.Y <= _formStyle.SizingCornerOffset)
                    return (int)HTTOPRIGHT;

                if (p.Y >= Height - _formStyle.SizingCornerOffset)
                    return (int)HTBOTTOMRIGHT;

                return (int)HTRIGHT;
            }

            if (p.Y <= _formStyle.SizingBorderWidth)
            {
                if (p.X <= _formStyle.SizingCornerOffset)
                    return (int)HTTOPLEFT;

                if (p.X >= Width - _formStyle.SizingCornerOffset)
                    return (int)HTTOPRIGHT;

                return (int)HTTOP;
            }

            if (p.Y >= Height - _formStyle.SizingBorderWidth)
            {
                if (p.X <= _formStyle.SizingCornerOffset)
                    return (int)HTBOTTOMLEFT;

                if (p.X >= Width - _formStyle.SizingCornerOffset)
                    return (int)HTBOTTOMRIGHT;

                return (int)HTBOTTOM;
            }

            // Points in the top padding that no button claimed become caption, which lets the
            // system drag the window from there.
            if (p.Y <= _formStyle.ClientAreaPadding(_maximized, _maximizedPos).Top)
                return (int)HTCAPTION;

            // The remaining side and bottom padding, inside the sizing strips, reports border so
            // it neither resizes nor drags.
            if (p.X <= _formStyle.ClientAreaPadding(_maximized, _maximizedPos).Left ||
                p.X >= Width - _formStyle.ClientAreaPadding(_maximized, _maximizedPos).Right ||
                p.Y >= Height - _formStyle.ClientAreaPadding(_maximized, _maximizedPos).Bottom)
                return (int)HTBORDER;

            return (int)HTCLIENT;
        }

        private void WmNcMouseMove(ref Message msg)
        {
            // WM_NCMOUSEMOVE lParam is in screen coordinates, converted here into window
            // coordinates for the hover checks.
            var p = PointToWindow(new Point(msg.LParam.ToInt32()));
            OnNonClientMouseMove(new MouseEventArgs(MouseButtons.None, 0, p.X, p.Y, 0));
            msg.Result = IntPtr.Zero;
        }

        private void WmNcMouseLeave(ref Message msg)
        {
            OnNonClientMouseLeave();
            msg.Result = IntPtr.Zero;
        }

        private void WmNclButtonDown(ref Message msg)
        {
            // wParam holds the hit-test code the system computed, which OnNonClientMouseDown
            // compares with each button's HitTestCode.
            var p = PointToWindow(new Point(msg.LParam.ToInt32()));

            var args = new NonClientMouseEventArgs(
                MouseButtons.Left,
                1,
                p.X,
                p.Y,
                0,
                msg.WParam.ToInt32());

            OnNonClientMouseDown(args);
            // When no caption button claimed the press, default processing runs so caption drags
            // and edge resizes still work.
            if (!args.Handled)
                DefWndProc(ref msg);
            msg.Result = (IntPtr)1;
        }

        private static Rectangle ExcludePadding(Rectangle rectangle, Padding padding)
        {
            // An empty padding leaves the rectangle as it is.
            if (padding == Padding.Empty)
                return rectangle;

            return new Rectangle(
                rectangle.X + padding.Left,
                rectangle.Y + padding.Top,
                rectangle.Width - padding.Horizontal,
                rectangle.Height - padding.Vertical);
        }

        private void OnNonClientAreaPaint(NonClientPaintEventArgs e)
        {
            // Draw the border outside
            if (_formStyle == null)
                return;

            // The clip excludes the client rectangle so the frame drawing cannot paint over client
            // content.
            var region = new Region(e.Bounds);
            region.Exclude(ExcludePadding(e.Bounds, _formStyle.ClientAreaPadding(_maximized, _maximizedPos)));
            e.Graphics.Clip = region;
            region.Dispose();

            // An inset pen draws its full width inside the rectangle, so a border of width w
            // covers exactly the outer w pixels of the window.
            var borderPen = new Pen(e.Active
                ? ColorBorder
                : ColorBorderInactive)
            {
                Width = _formStyle.BorderWidth(_maximized, _maximizedPos),
                Alignment = System.Drawing.Drawing2D.PenAlignment.Inset
            };

            e.Graphics.DrawRectangle(borderPen, 0, 0, e.Bounds.Width, e.Bounds.Height);
            borderPen.Dispose();

            // Draw caption bar
            var titleBarRect = new Rectangle(
                _formStyle.BorderWidth(_maximized, _maximizedPos),
                _formStyle.BorderWidth(_maximized, _maximizedPos),
                e.Bounds.Width - _formStyle.BorderWidth(_maximized, _maximizedPos) * 2,
                _formStyle.TitleHeight);
            using (var titleBarBrush = new SolidBrush(e.Active ? ColorTitleBar : ColorBorderInactive))
                e.Graphics.FillRectangle(titleBarBrush, titleBarRect);

            // Every button is passed to its own draw routine with false as the fourth argument,
            // while the single-button DrawButton path passes true.
            foreach (var b in _captionButtons)
                b.DrawButton(Handle, e.Graphics, _formStyle, false, e.Active);
        }

        /// <summary>
        /// Paints the whole frame through a window DC covering the non-client area; an hRgn of 1
        /// means no specific region is passed on, and a zero-size window is skipped.
        /// </summary>
        private void PaintNonClientArea(IntPtr hWnd, IntPtr hRgn, bool active)
        {
            RECT windowRect;
            if (!GetWindowRect(hWnd, out windowRect))
                return;

            // Bounds start at 0,0 because the window DC's origin is the window's own top-left
            // corner.
            var bounds = new Rectangle(0, 0, windowRect.right - windowRect.left, windowRect.bottom - windowRect.top);
            if (bounds.Width == 0 || bounds.Height == 0)
                return;

            Region region = null;
            if (hRgn != (IntPtr)1)
                region = Region.FromHrgn(hRgn);

            // A window DC covers the entire window, title bar and border included, unlike a client
            // DC.
            var hdc = GetWindowDC(hWnd);
            if (hdc == IntPtr.Zero)
            {
                Logging.Error("Failed to get HDC for NC area.");
                region?.Dispose();
                return;
            }

            try
            {
                using (var graphics = Graphics.FromHdc(hdc))
                    OnNonClientAreaPaint(new NonClientPaintEventArgs(graphics, bounds, region, active));
            }
            finally
            {
                ReleaseDC(Handle, hdc);
                region?.Dispose();
            }
        }

        private void UpdateButtonAppearance()
        {
            // Assigns each button its appearance from _formStyle: menu buttons get MenuButton, and
            // the maximize button gets the restore look when the window is already maximized.
            _backButton.Appearance = _formStyle.BackButton;
            _forwardButton.Appearance = _formStyle.ForwardButton;
            _fileButton.Appearance = _formStyle.MenuButton;
            _editButton.Appearance = _formStyle.MenuButton;
            _viewButton.Appearance = _formStyle.MenuButton;
            _windowButton.Appearance = _formStyle.MenuButton;
            _helpButton.Appearance = _formStyle.MenuButton;
            _debugButton.Appearance = _formStyle.MenuButton;

            _closeButton.Appearance = _formStyle.CloseButton;
            _minimizeButton.Appearance = _formStyle.MinimizeButton;

            _maximizeButton.Appearance = WindowState == FormWindowState.Maximized
                ? _formStyle.RestoreButton
                : _formStyle.MaximizeButton;
        }

        /// <summary>
        /// Does nothing before the handle exists or after disposal; otherwise SWP_FRAMECHANGED
        /// triggers WM_NCCALCSIZE and a new button layout, then the frame is repainted immediately.
        /// </summary>
        protected void InvalidateWindow()
        {
            if (IsDisposed || !IsHandleCreated)
                return;

            SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0,
                (uint)(SWP.NOMOVE | SWP.NOSIZE | SWP.NOZORDER | SWP.NOOWNERZORDER | SWP.NOACTIVATE | SWP.FRAMECHANGED));
            RedrawWindow(Handle, IntPtr.Zero, IntPtr.Zero,
                (uint)(RedrawWindowFlags.Frame | RedrawWindowFlags.UpdateNow | RedrawWindowFlags.Invalidate));
        }

        /// <summary>
        /// Turns a window rectangle into the client rectangle by removing FormStyle's padding; with
        /// update true it first lays out the buttons. For window (100,100,900,700) and padding
        /// (3,28,3,3) the result is (103,128,897,697).
        /// </summary>
        private void OnNonClientAreaCalcSize(ref RECT bounds, bool update)
        {
            if (_formStyle == null)
            {
                return;
            }

            if (update)
                UpdateCaptionButtonBounds(ref bounds);

            var nonClientAreaPadding = _formStyle.ClientAreaPadding(_maximized, _maximizedPos);
            var clientArea = new Rectangle(
                bounds.left + nonClientAreaPadding.Left,
                bounds.top + nonClientAreaPadding.Top,
                bounds.Width - nonClientAreaPadding.Horizontal,
                bounds.Height - nonClientAreaPadding.Vertical
                );

            bounds = new RECT(clientArea.Left, clientArea.Top, clientArea.Right, clientArea.Bottom);
        }

        /// <summary>
        /// Lays out right buttons from the right border inwards, then navigation and menu buttons
        /// from the left border outwards. For an 800-wide window, border 3 and 33-wide buttons,
        /// close lands at x 764, maximize at 731 and minimize at 698, which becomes rightEdge.
        /// </summary>
        private void UpdateCaptionButtonBounds(ref RECT windowRect)
        {
            var y = _formStyle.BorderWidth(_maximized, _maximizedPos);
            var rightOffset = windowRect.Width - _formStyle.BorderWidth(_maximized, _maximizedPos);
            // Walking the right list in reverse places close first and therefore rightmost.
            foreach (var b in _rightCaptionButtons.AsEnumerable().Reverse())
            {
                // Right-side buttons must carry no text, since their width comes from their
                // appearance and not from measured text.
                Check.True(string.IsNullOrEmpty(b.Text));
                if (!b.Visible)
                    continue;

                rightOffset -= b.Appearance.Size.Width;
                b.Bounds = new Rectangle(
                    rightOffset,
                    y,
                    b.Appearance.Size.Width,
                    b.Appearance.Size.Height);
            }
            // The left edge of the leftmost right-side button; left buttons that would cross it
            // are collapsed.
            var rightEdge = rightOffset;

            var x = _formStyle.BorderWidth(_maximized, _maximizedPos);
            using (var graphics = CreateGraphics())
            {
                foreach (var b in _navigationButtons)
                {
                    if (!b.Visible)
                        continue;

                    b.Bounds = new Rectangle(
                        x,
                        y,
                        b.Appearance.Size.Width,
                        b.Appearance.Size.Height);

                    x += b.Appearance.Size.Width;
                }

                using (var stringFormat = CaptionButton.NewStringFormat())
                {
                    foreach (var b in _leftCaptionButtons)
                    {
                        // Left menu buttons must have text, because their width is measured from
                        // it.
                        Check.True(!string.IsNullOrEmpty(b.Text));
                        if (!b.Visible)
                            continue;

                        var measuredSize = graphics.MeasureString(b.Text,
                            _formStyle.TitleFont,
                            new SizeF(float.MaxValue, float.MaxValue),
                            stringFormat);
                        // Adding 0.5 before the int cast rounds to the nearest pixel: text 30.6
                        // wide with horizontal padding 12 gives 43.1, stored as 43.
                        var measuredWidth = measuredSize.Width + _formStyle.TitlePadding.Horizontal + 0.5d;
                        // Prevent overlap with (in order, LTR) navigation buttons and right buttons:
                        // If the width of the button exceeds the available width,
                        // reset the width to 0 (which means, use the initial size).
                        // This way, no button overlaps the minimum required area to move the window.
                        if (x + measuredWidth > rightEdge)
                        {
                            // A zero width gives an empty Bounds, so Contains never matches the
                            // button and x does not advance past it.
                            measuredWidth = 0d;
                        }
                        // The measured width is written into the appearance's own Size on each
                        // layout.
                        b.Appearance.Size.Width = (int)measuredWidth;
                        b.Bounds = new Rectangle(
                            x,
                            y,
                            b.Appearance.Size.Width,
                            b.Appearance.Size.Height);
                        x += b.Appearance.Size.Width;
                    }
                }
            }
        }

        /// <summary>
        /// Resets hovered and pressed buttons when the pointer leaves the frame but keeps an
        /// Expanded menu button highlighted while its menu is open.
        /// </summary>
        private void OnNonClientMouseLeave()
        {
            // Revert hover effects
            foreach (var b in _captionButtons.Where(b => b.State != CaptionButtonState.Normal && b.State != CaptionButtonState.Expanded))
            {
                b.State = CaptionButtonState.Normal;
                DrawButton(b);
            }
        }

        protected void OnNonClientMouseDown(NonClientMouseEventArgs args)
        {
            if (args.Button != MouseButtons.Left)
                return;

            // The system's hit-test code must equal the button's code and the point must lie in
            // its Bounds; HTMINBUTTON, for example, can only match minimize.
            var matchingButtons =
                _captionButtons.Where(x => x.HitTestCode == args.HitTest)
                    .Where(x => x.Bounds.Contains(args.Location)).ToList();

            Check.True(matchingButtons.Count < 2);

            if (matchingButtons.Count == 0)
                return;

            var button = matchingButtons.First();

            // Only one button shows a non-normal state at a time, so any other button is reset
            // first.
            foreach (var b in _captionButtons.Where(b => b != button && b.State != CaptionButtonState.Normal))
            {
                b.State = CaptionButtonState.Normal;
                DrawButton(b);
            }

            // Click drop down buttons separately
            if (button.Menu != Menus.None)
            {
                // Popping up the drop down menu initiates the loss of the
                // NC mouse down and its gain upon closing the menu.
                // Thus the button will immediately be pressed again, we want
                // to avoid that.
                if (_collapsedButton == null 
                    || _collapsedButton.Item1 != button
                    || DateTime.Now.Subtract(_collapsedButton.Item2).TotalMilliseconds > 100
                    )
                {
                    button.State = CaptionButtonState.Expanded;
                    DrawButton(button);

                    button.OnClick();
                }
            }
            else
            {
                // Capture makes the release arrive as WM_LBUTTONUP even outside the frame, where
                // WmLButtonUp decides whether it counts as a click.
                SetCapture(Handle);
                _capturedButton = button;
                button.State = CaptionButtonState.Pressed;
                DrawButton(button);
            }

            // Marking the event handled stops WmNclButtonDown from running default processing, so
            // the system does not also act on the press.
            args.Handled = true;
        }

        private void UpdateWindowState()
        {
            if (_formStyle == null)
            {
                return;
            }

            var style = WindowState == FormWindowState.Maximized
                ? _formStyle.RestoreButton
                : _formStyle.MaximizeButton;
                
            // Comparing appearance references repaints the button only when the glyph actually
            // changes.
            if (style != _maximizeButton.Appearance)
            {
                _maximizeButton.Appearance = style;
                DrawButton(_maximizeButton);
            }
        }

        private void DrawButton(CaptionButton button)
        {
            // Painting must happen on the thread that owns the handle; Invoke waits until the call
            // has run there.
            if (InvokeRequired)
            {
                this.Invoke((Action)(() => DrawButton(button)));
                return;
            }

            if (IsHandleCreated)
            {
                var hdc = GetWindowDC(Handle);
                if (hdc == IntPtr.Zero)
                {
                    Logging.Error("Failed to get HDC for button.");
                    return;
                }

                using (var graphics = Graphics.FromHdc(hdc))
                    button.DrawButton(Handle, graphics, _formStyle, true, Handle == GetForegroundWindow());
                ReleaseDC(Handle, hdc);
            }
        }

        /// <summary>
        /// Sets Over on the button under the pointer and resets every other non-normal button, an
        /// Expanded menu button included.
        /// </summary>
        private void OnNonClientMouseMove(MouseEventArgs mouseEventArgs)
        {
            foreach (var b in _captionButtons)
            {
                if (b.Visible && b.Bounds.Contains(mouseEventArgs.X, mouseEventArgs.Y) && b.HitTestCode > 0)
                {
                    if (b.State == CaptionButtonState.Over)
                        continue;

                    b.State = CaptionButtonState.Over;
                    DrawButton(b);

                    // Also track WM_NCMOUSELEAVE
                    TrackMouseEvent();
                }
                else if (b.State != CaptionButtonState.Normal)
                {
                    b.State = CaptionButtonState.Normal;
                    DrawButton(b);
                }
            }
        }

        private void TrackMouseEvent()
        {
            // TME_NONCLIENT with TME_LEAVE asks for WM_NCMOUSELEAVE rather than WM_MOUSELEAVE; the
            // request ends after one leave message, which is why it is renewed on each hover.
            var ev = new TRACKMOUSEEVENT
            {
                cbSize = (uint)Marshal.SizeOf(typeof(TRACKMOUSEEVENT)),
                dwFlags = TME_LEAVE | TME_NONCLIENT,
                hwndTrack = Handle,
                dwHoverTime = HOVER_DEFAULT,
            };

            if (!User32.TrackMouseEvent(ref ev))
                Logging.Error($"TrackMouseEvent: {GetLastError()}");
        }
    }
}
