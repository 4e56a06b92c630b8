/*
 * One button look: opacity defaulting to fully opaque, background color and optional bitmaps.
 */
using System.Drawing;

namespace Desktop
{
    public sealed class State
    {
        public float Alpha = 1.0f;
        public Color Background;
        public Bitmap Image1X;
        public Bitmap Image2X;
    };
}
