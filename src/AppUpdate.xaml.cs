/*
 * Shows a small owned dialog whose header, subtitle, spinner and single button follow an
 * update-check state. Setting Result on the UI thread redraws the texts, and the constructor
 * starts in the Running state. The button closes the window and restarts the application for the
 * update only when the state is Success.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using System.IO.Compression;
using System.Windows.Forms;
using System.Windows.Interop;
using Squirrel;

namespace Desktop
{
    /// <summary>
    /// Interaction logic for AppUpdate.xaml
    /// </summary>
    public partial class AppUpdate : Window
    {
        private AppUpdateResult _result;

        public AppUpdateResult Result
        {
            get
            {
                return _result;
            }
            // Check.MainThread guards the setter because UpdateStrings touches WPF controls, which
            // belong to the UI thread.
            set
            {
                Check.MainThread();
                _result = value;
                UpdateStrings();
            }
        }

        public AppUpdate(System.Windows.Forms.Form owner)
        {
            Check.NotNull(owner);
            InitializeComponent();
            // Parents this WPF window to a Windows Forms window by its native handle, since the
            // owner is not a WPF Window.
            new WindowInteropHelper(this).Owner = owner.Handle;
            // Going through the property rather than the field runs UpdateStrings, so the spinner
            // shows from the start.
            Result = AppUpdateResult.Running;
        }

        public static AppUpdate Instance
        {
            get
            {
                // Searches the application's open WPF windows; more than one match is logged with
                // the count, and the first is returned, or null when none is open.
                var all = System.Windows.Application.Current.Windows.OfType<AppUpdate>().ToList();
                if (all.Count > 1)
                {
                    Logging.Exception(new Exception(all.Count.ToString()));
                }
                return all.Any() ? all[0] : null;
            }
        }

        private void UpdateStrings()
        {
            // Every state starts with the spinner hidden and the button shown; only Running
            // reverses both.
            Progress.Visibility = Visibility.Collapsed;
            Button.Visibility = Visibility.Visible;
            switch (Result)
            {
                case AppUpdateResult.Running:
                    Header.Text = Localization._("Checking for Updates…");
                    Subtitle.Text = null;
                    Button.Content = Localization._("OK");
                    Progress.Visibility = Visibility.Visible;
                    Button.Visibility = Visibility.Collapsed;
                    break;
                case AppUpdateResult.UpToDate:
                    Header.Text = Localization._("You're up-to-date!");
                    Subtitle.Text = Localization.Format(Localization._("Quip %(version)s is currently the newest version available."), new { version = Build.GetVersion() });
                    Button.Content = Localization._("OK");
                    break;
                case AppUpdateResult.Error:
                    Header.Text = Localization._("Update Error!");
                    Subtitle.Text = Localization._("An error occurred in retrieving update information. Please try again later.");
                    Button.Content = Localization._("Cancel Update");
                    break;
                case AppUpdateResult.Success:
                    Header.Text = Localization._("Update Available");
                    Subtitle.Text = Localization._("An update is available for the Quip app.");
                    Button.Content = Localization._("Install and Restart");
                    break;
                case AppUpdateResult.Debug:
                    Header.Text = "Debug Build";
                    Subtitle.Text = "This is a debug build, auto-update is disabled.";
                    Button.Content = Localization._("OK");
                    break;
                // An unlisted value leaves the previous texts on screen, apart from the visibility
                // reset above.
                default:
                    break;
            }
        }

        private void OnClick(object sender, RoutedEventArgs e)
        {
            // The window closes before any restart; every state other than Success, Error
            // included, only closes it.
            Close();
            if (Result == AppUpdateResult.Success)
            {
                ApplicationController.Instance.RestartForAutoUpdate();
            }
        }
    }
}
