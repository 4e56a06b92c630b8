/*
 * Serves each embedded resource as a typed static property. Every getter asks the one shared
 * ResourceManager for the entry named exactly like the property, with the culture held in Culture,
 * and casts the result to Icon or Bitmap. The manager is created on first use and then reused by
 * every property.
 */
using System.Globalization;
using System.Resources;

namespace Desktop.Properties
{
    /// <summary>
    /// The images and icons embedded from Resources.resx, and the optional "Strings_&lt;lang&gt;"
    /// translations that Localization reads through ResourceManager. A name with no entry reads
    /// null.
    /// </summary>
    internal class Resources
    {
        /// <summary>
        /// Stays null until the first ResourceManager read, then holds the only manager this class
        /// creates.
        /// </summary>
        private static ResourceManager resourceMan;

        internal Resources()
        {
        }

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    // The base name has to match the name of the resources embedded in this
                    // assembly, or every lookup finds nothing.
                    resourceMan = new ResourceManager("Desktop.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        /// <summary>
        /// The culture used to look up resources; null means the current UI culture.
        /// </summary>
        internal static CultureInfo Culture { get; set; }

        /// <summary>
        /// A missing entry gives null, and the cast passes that null through; an entry of another
        /// type throws InvalidCastException here.
        /// </summary>
        internal static System.Drawing.Icon Icon => (System.Drawing.Icon)ResourceManager.GetObject("Icon", Culture);
        internal static System.Drawing.Icon DevIcon => (System.Drawing.Icon)ResourceManager.GetObject("DevIcon", Culture);

        /// <summary>
        /// Each image also has a "_2x" entry, read the same way under its own name.
        /// </summary>
        internal static System.Drawing.Bitmap back => (System.Drawing.Bitmap)ResourceManager.GetObject("back", Culture);
        internal static System.Drawing.Bitmap back_2x => (System.Drawing.Bitmap)ResourceManager.GetObject("back_2x", Culture);
        internal static System.Drawing.Bitmap forward => (System.Drawing.Bitmap)ResourceManager.GetObject("forward", Culture);
        internal static System.Drawing.Bitmap forward_2x => (System.Drawing.Bitmap)ResourceManager.GetObject("forward_2x", Culture);
        internal static System.Drawing.Bitmap close => (System.Drawing.Bitmap)ResourceManager.GetObject("close", Culture);
        internal static System.Drawing.Bitmap close_2x => (System.Drawing.Bitmap)ResourceManager.GetObject("close_2x", Culture);
        internal static System.Drawing.Bitmap maximize => (System.Drawing.Bitmap)ResourceManager.GetObject("maximize", Culture);
        internal static System.Drawing.Bitmap maximize_2x => (System.Drawing.Bitmap)ResourceManager.GetObject("maximize_2x", Culture);
        internal static System.Drawing.Bitmap minimize => (System.Drawing.Bitmap)ResourceManager.GetObject("minimize", Culture);
        internal static System.Drawing.Bitmap minimize_2x => (System.Drawing.Bitmap)ResourceManager.GetObject("minimize_2x", Culture);
        internal static System.Drawing.Bitmap restore => (System.Drawing.Bitmap)ResourceManager.GetObject("restore", Culture);
        internal static System.Drawing.Bitmap restore_2x => (System.Drawing.Bitmap)ResourceManager.GetObject("restore_2x", Culture);
    }
}
