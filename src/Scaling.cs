/*
 * Static helpers that convert between 96-DPI device-independent units and the pixels of a
 * control's screen, plus a check for whether a control lies outside its screen's working area.
 * Each conversion overload reads the DPI from a Graphics created on the control and disposes it
 * afterwards.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Desktop
{
    class Scaling
    {
        public static bool IsOffscreen(Control control)
        {
            // A control counts as off screen when its bottom or right edge passes the working area
            // of the screen holding its top-left corner, or when that corner lies more than 50 px
            // left of or above that area.
            var area = Screen.GetWorkingArea(control.Location);
            return (control.Location.Y + control.Size.Height > area.Bottom ||
                control.Location.X + control.Size.Width > area.Right ||
                control.Location.X < area.Left - 50 ||
                control.Location.Y < area.Top - 50);
        }

        public static int Dp2Px(float dp, Graphics g)
        {
            // Pixels are dp times DpiX/96, truncated: 10 dp gives 15 px at 144 DPI and 12 px at
            // 120 DPI.
            return (int)((g.DpiX/96f) * dp);
        }

        /// <summary>
        /// The Size, Point and Padding overloads scale both axes by DpiX, whereas Px2Dp uses DpiX
        /// and DpiY separately.
        /// </summary>
        public static Size Dp2Px(Size input, Control control)
        {
            Size result = new Size();
            using (Graphics g = control.CreateGraphics())
            {
                result.Width = Dp2Px(input.Width, g);
                result.Height = Dp2Px(input.Height, g);
            }
            return result;
        }

        public static Point Dp2Px(Point input, Control control)
        {
            Point result = new Point();
            using (Graphics g = control.CreateGraphics())
            {
                result.X = Dp2Px(input.X, g);
                result.Y = Dp2Px(input.Y, g);
            }
            return result;
        }

        public static Padding Dp2Px(Padding input, Control control)
        {
            Padding result = new Padding();
            using (Graphics g = control.CreateGraphics()) {
                result.Left = Dp2Px(input.Left, g);
                result.Right = Dp2Px(input.Right, g);
                result.Top = Dp2Px(input.Top, g);
                result.Bottom = Dp2Px(input.Bottom, g);
            }
            return result;
        }

        public static Size Px2Dp(Size input, Control control)
        {
            Size result = new Size();
            using (Graphics g = control.CreateGraphics())
            {
                // The reverse conversion also truncates, so a round trip can lose a pixel: at 120
                // DPI, 13 px gives 10 dp, which maps back to 12 px.
                result.Width = (int)((96f / g.DpiX) * input.Width);
                result.Height = (int)((96f / g.DpiY) * input.Height);
            }
            return result;
        }

        public static Point Px2Dp(Point input, Control control)
        {
            Point result = new Point();
            using (Graphics g = control.CreateGraphics())
            {
                result.X = (int)((96f / g.DpiX) * input.X);
                result.Y = (int)((96f / g.DpiY) * input.Y);
            }
            return result;
        }

        public static Point Cef2Px(Point input, Control control)
        {
            Point result = new Point();
            using (Graphics g = control.CreateGraphics())
            {
                // The CEF factor is DPI/96 rounded down to a multiple of 0.5: 96 DPI gives 1, 120
                // DPI gives floor(2.5)·0.5 = 1, and 144 DPI gives 1.5.
                result.X = (int)((System.Math.Floor(g.DpiX / 48d) * .5) * input.X);
                result.Y = (int)((System.Math.Floor(g.DpiY / 48d) * .5) * input.Y);
            }
            return result;
        }
    }
}
