/*
 * Asks whether to clear unsynced offline edits, with localized texts, and reports the choice
 * through DialogResult: true to clear them, false to keep them.
 */
using System.Windows;

namespace Desktop
{
    /// <summary>
    /// Interaction logic for WipeDbDialog.xaml
    /// </summary>
    public partial class WipeDbDialog : Window
    {
        public WipeDbDialog()
        {
            InitializeComponent();
            Title = Localization._("Quip");
            Header.Text = Localization._("Clear Unsynced Edits?");
            Subtitle.Text = Localization._("Do you want to clear any unsynced edits? Any changes you made while offline will be lost.\n\n(By the way, you’re seeing this because you held down the Shift key while Quip was launching. If you didn’t mean to do that, just select “Don’t Clear.”)");
            Button_Cancel.Content = Localization._("Don’t Clear");
            Button_Ok.Content = Localization._("Clear Edits and Settings");
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            // DialogResult is the value a ShowDialog caller reads back; Close then dismisses the
            // window.
            DialogResult = false;
            Close();
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
