using System;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Navigation;

namespace Desktop
{
    public partial class About : Window
    {
        public About(System.Windows.Forms.IWin32Window owner)
        {
            InitializeComponent();

            Title = Localization._("About Quip");
            Version.Text = Localization.Format(Localization._("Version %(version)s"), new { version = Build.GetVersion() });
            Copyright.Text = Localization.Format(Localization._("Copyright © %(year)s Quip Inc. All rights reserved."), new { year = DateTime.Now.Year });
            // Full interop is not possible without a complete overelay of wndproc,
            // and there is no standard way to handle Z order with owners.
            new WindowInteropHelper(this).Owner = owner.Handle;

        }


        private void Hyperlink_OnRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Wraps this dialog's handle as an IWin32Window for the link-opening helper.
            NativeWindow ownerWindow = new NativeWindow();
            ownerWindow.AssignHandle(new WindowInteropHelper(this).Handle);
            IoUtils.OpenLink(ownerWindow, e.Uri.ToString());
            ownerWindow.ReleaseHandle();
        }
    }
}
