/*
 * Holds a title bar button's size, its 1x and 2x bitmaps and one State per look. The constructor
 * fills all five states from CustomForm colors, so each button needs only its size and images set.
 */
using System.Drawing;
using DrawingSize = System.Drawing.Size;

namespace Desktop
{
    public class FormButtonStyle
    {
        public DrawingSize Size;
        public Bitmap Image1X;
        public Bitmap Image2X;

        public State NormalState;
        public State HoverState;
        public State ActiveState;
        public State DisabledBackgroundState;
        public State DisabledForegroundState;

        public FormButtonStyle()
        {
            NormalState = new State { Alpha = 0.9f, Background = CustomForm.ColorTitleBar };
            HoverState = new State { Alpha = 0.9f, Background = CustomForm.ColorTitleBarHover };
            ActiveState = new State { Alpha = 0.9f, Background = CustomForm.ColorTitleBarActive };
            // Disabled states use alpha 0.38 against 0.9 for enabled ones, and differ from each
            // other only in background.
            DisabledBackgroundState = new State { Alpha = 0.38f, Background = CustomForm.ColorBorderInactive };
            DisabledForegroundState = new State { Alpha = 0.38f, Background = CustomForm.ColorTitleBar };
        }
    }
}
