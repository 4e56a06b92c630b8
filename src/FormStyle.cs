/*
 * Collects title bar and border metrics plus one FormButtonStyle per window button. It turns
 * border and title sizes into the padding of the client area, which changes when the window is
 * maximized.
 */
using System;
using static System.Convert;
using System.Windows.Forms;
using System.Drawing;
using DrawingSize = System.Drawing.Size;

namespace Desktop
{
  public sealed class FormStyle
  {
    public Padding TitlePadding;

    public Font TitleFont;
    public Color TitleColor;

    public int SizingBorderWidth;
    public int SizingCornerOffset;

    public FormButtonStyle BackButton;
    public FormButtonStyle ForwardButton;
    public FormButtonStyle MenuButton;
    public FormButtonStyle MinimizeButton;
    public FormButtonStyle MaximizeButton;
    public FormButtonStyle CloseButton;

    public FormButtonStyle RestoreButton;

    public FormStyle(DrawingSize buttonSize)
    {
      BackButton    = new FormButtonStyle { Size = buttonSize, Image1X = Properties.Resources.back,    Image2X = Properties.Resources.back_2x };
      ForwardButton = new FormButtonStyle { Size = buttonSize, Image1X = Properties.Resources.forward, Image2X = Properties.Resources.forward_2x };

      // These keep the default empty Size and null images; only back and forward get them here.
      MenuButton = new FormButtonStyle();
      MinimizeButton = new FormButtonStyle();
      MaximizeButton = new FormButtonStyle();
      CloseButton = new FormButtonStyle();
      RestoreButton = new FormButtonStyle();
    }

    public int BorderWidth(object maximized, Win32.POINT maximizedPos)
    {
      // Example: maximized with maximizedPos.x = -8 gives 8, otherwise RawBorderWidth;
      // Convert.ToBoolean maps null to false and throws on values it cannot convert.
      return ToBoolean(maximized) ? Math.Abs(maximizedPos.x) : RawBorderWidth;
    }
    public Padding ClientAreaPadding(object maximized, Win32.POINT maximizedPos)
    {
      int border = BorderWidth(maximized, maximizedPos);
      // Only the top adds TitleHeight: border 1 and title 32 give left 1, top 33, right 1, bottom
      // 1.
      return new Padding(border, border + TitleHeight, border, border);
    }

    /// <summary>
    /// The getter is private, so outside code reads the width only through BorderWidth.
    /// </summary>
    public int RawBorderWidth { private get; set; }
    public int TitleHeight { get; set; }
  }
}
