/*
 * Serializable settings record, stored as XML, of each open window's placement, window state and
 * the document and user it shows; new entries start at the origin with a size of 1024 by 700.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Windows.Forms;

namespace Desktop
{
    [Serializable]
    [SettingsSerializeAs(SettingsSerializeAs.Xml)]
    public class WindowState
    {
        [Serializable]
        [SettingsSerializeAs(SettingsSerializeAs.Xml)]
        public class OpenWindow
        {
            public Point Location = new Point(0, 0);
            public Size Size = new Size(1024, 700);
            public FormWindowState State;
            public bool RestoreToMaximized;
            public string ObjectId;
            public string SecretPath;
            public string UserId;
        }

        public List<OpenWindow> OpenWindows = new List<OpenWindow>();
    }
}
