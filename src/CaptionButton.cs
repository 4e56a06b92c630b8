/*
 * Draws the custom buttons of a form's caption area and holds the event data for non-client mouse
 * and paint events. The public DrawButton can first fill Bounds with the caption colour, then
 * picks a State from Appearance using Enabled, State and whether the window is active. The private
 * overload fills that state's background and then draws Text if there is any, or otherwise a
 * centred image faded by the state's alpha. Invisible buttons draw nothing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Desktop.Properties;

namespace Desktop
{
    // Mouse event args for non client mouse events. Besides the button and the
    // position it stores the HitTest result and whether the event was handled.
    public class NonClientMouseEventArgs : MouseEventArgs
    {
        /// <summary>
        /// HitTest comes from the constructor, and Handled stays false until a handler sets it.
        /// </summary>
        public NonClientMouseEventArgs(MouseButtons button, int clicks, int x, int y, int delta, int hitTest) : base(button, clicks, x, y, delta)
        {
            HitTest = hitTest;
        }

        public int HitTest { get; set; }
        public bool Handled { get; set; }
    }

    // NonClientPaintEventArgs provides the Graphics to paint with, plus metrics and
    // other information needed to paint bounds.
    public class NonClientPaintEventArgs : EventArgs
    {
        public NonClientPaintEventArgs(Graphics g, Rectangle bounds, Region clipRegion, bool active)
        {
            Graphics = g;
            Bounds = bounds;
            ClipRegion = clipRegion;
            Active = active;
        }

        public Rectangle Bounds { get; private set; }
        public Region ClipRegion { get; private set; }
        public Graphics Graphics { get; private set; }
        public bool Active { get; private set; }
    }

    // This class is used to define individual buttons in the caption of the
    // form. Buttons have an Appearance which includes images and the background
    // of each state, and may show text instead of an image. Each caption button
    // has a HitTestCode and an OnClick action that can be used to take action when it is
    // clicked  IE close, minimize, maximize.

    public class CaptionButton
    {
        public override string ToString()
        {
            return HitTestCode.ToString() ?? "";
        }

        public CaptionButtonState State { get; set; }
        public Rectangle Bounds { get; set; }
        public FormButtonStyle Appearance { get; set; }
        public string Text { get; set; }
        public Win32.NcHitTestResult HitTestCode { get; set; }
        public bool Visible { get; set; }
        public bool Enabled { get; set; }
        public Action OnClick { get; set; }
        public CustomForm.Menus Menu { get; set; }
        
        public CaptionButton()
        {
            HitTestCode = Win32.NcHitTestResult.HTTRANSPARENT;
            Enabled = true;
            Visible = true;
            Menu = CustomForm.Menus.None;
        }

        public void DrawButton(IntPtr handle, Graphics g, FormStyle style, bool paintBackground, bool active)
        {
            if (!Visible)
                return;

            // With paintBackground set, the whole Bounds is first cleared to the active or
            // inactive caption colour, and the state background is drawn on top of it.
            if (paintBackground)
            {
                using (var brush = new SolidBrush(active ? CustomForm.ColorTitleBar : CustomForm.ColorBorderInactive))
                    g.FillRectangle(brush, Bounds);
            }

            if (Enabled)
            {
                switch (State)
                {
                    // An enabled Normal button shows NormalState only in an active window. In an
                    // inactive window it uses DisabledBackgroundState, the same look a disabled
                    // button has there.
                    case CaptionButtonState.Normal:
                        DrawButton(g, style, Bounds, Appearance, active ? Appearance.NormalState : Appearance.DisabledBackgroundState);
                        break;
                    case CaptionButtonState.Over:
                        DrawButton(g, style, Bounds, Appearance, Appearance.HoverState);
                        break;
                    case CaptionButtonState.Pressed:
                    case CaptionButtonState.Expanded:
                        DrawButton(g, style, Bounds, Appearance, Appearance.ActiveState);
                        break;
                }
            }
            else
            {
                // Disabled buttons use DisabledForegroundState in an active window and
                // DisabledBackgroundState otherwise.
                DrawButton(g, style, Bounds, Appearance, active ? Appearance.DisabledForegroundState : Appearance.DisabledBackgroundState);
            }
        }

        private void DrawButton(Graphics g, FormStyle formStyle, Rectangle bounds, FormButtonStyle style, State state)
        {
            // The background is filled even when the rectangle has zero size, which paints
            // nothing. The check below then skips text and image drawing, so DrawImageButton never
            // divides by a zero height.
            using (var brush = new SolidBrush(state.Background))
                g.FillRectangle(brush, bounds);

            if (bounds.Width == 0 || bounds.Height == 0) return;

            // A non-empty Text takes precedence over any image in Appearance.
            if (!string.IsNullOrEmpty(Text))
            {
                DrawTextButton(g, formStyle, bounds);
            }
            else
            {
                DrawImageButton(g, bounds, style, state);
            }
        }

        private void DrawTextButton(Graphics g, FormStyle formStyle, Rectangle bounds)
        {
            var padding = formStyle.TitlePadding;
            // The text area is Bounds shrunk by TitlePadding. For example, bounds of 46x30 with
            // padding 8 on every side give 30x14 at offset (8,8).
            Rectangle b = new Rectangle(bounds.Left + padding.Left, bounds.Top + padding.Top, bounds.Width - padding.Horizontal, bounds.Height - padding.Vertical);
            Font f = formStyle.TitleFont;
            using (StringFormat format = NewStringFormat())
            {
                using (Brush brush = new SolidBrush(CustomForm.ColorTitleText))
                    g.DrawString(this.Text, f, brush, b, format);
            }
        }

        /// <summary>
        /// Text stays on one line, is vertically centred and is cut with an ellipsis when too long.
        /// Horizontal alignment keeps the StringFormat default. Each call returns a new
        /// StringFormat that the caller must dispose.
        /// </summary>
        internal static StringFormat NewStringFormat()
        {
            return new StringFormat()
            {
                Trimming = StringTrimming.EllipsisCharacter,
                FormatFlags = StringFormatFlags.NoWrap,
                LineAlignment = StringAlignment.Center
            };
        }

        private static void DrawImageButton(Graphics g, Rectangle bounds, FormButtonStyle style, State state)
        {
            // Figure out what image to use.
            Image image1x = state.Image1X ?? style.Image1X;
            Image image2x = state.Image2X ?? style.Image2X;
            // Images from the state override those of the appearance. The 2x image is used when
            // the 1x image would fill less than 38% of the button height: a 10px 1x image gives
            // 0.33 in a 30px button and picks 2x, but gives 0.5 in a 20px button and keeps 1x.
            Image image = image1x.Height / (float)bounds.Height < 0.38 ? image2x : image1x;

            using (var imageAttributes = new System.Drawing.Imaging.ImageAttributes())
            {
                // A new ColorMatrix is the identity, so setting Matrix33 only scales each pixel's
                // alpha by state.Alpha; a value of 0.5 draws the image half transparent.
                var cm = new System.Drawing.Imaging.ColorMatrix { Matrix33 = state.Alpha };
                imageAttributes.SetColorMatrix(cm, System.Drawing.Imaging.ColorMatrixFlag.Default, System.Drawing.Imaging.ColorAdjustType.Bitmap);

                // The image keeps its native pixel size and is centred using integer division. An
                // image larger than the bounds gets a negative offset and overflows on both sides.
                int imageLeft = bounds.Left + (bounds.Width - image.Width) / 2;
                int imageTop = bounds.Top + (bounds.Height - image.Height) / 2;
                g.DrawImage(image, new Rectangle(imageLeft, imageTop, image.Width, image.Height), 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, imageAttributes);
            }
        }
    }
}
