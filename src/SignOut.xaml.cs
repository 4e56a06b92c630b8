/*
 * Asks whether to sign out of every account or only the current one, with localized labels. Both
 * buttons set DialogResult to true, closing the dialog; the caller then reads AllAccounts to learn
 * which was chosen.
 */
using System.Windows;
using System.Windows.Controls;

namespace Desktop
{
    /// <summary>
    /// Interaction logic for SignOut.xaml
    /// </summary>
    public partial class SignOut : Window
    {
        /// <summary>
        /// Only meaningful when the dialog result is true; it stays false if the window is closed
        /// another way.
        /// </summary>
        public bool AllAccounts;

        public SignOut()
        {
            this.InitializeComponent();
            this.Title = Localization._("Sign Out");
            this.Description.Content = Localization._("Do you want to sign out of all your Quip accounts or only this account?");
            this.btnDialogAllAccounts.Content = Localization._("All Accounts");
            this.btnDialogOnlyThisAccount.Content = Localization._("Only This Account");
        }

        private void btnDialogAllAccounts_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.AllAccounts = true;
        }

        private void btnDialogOnlyThisAccount_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.AllAccounts = false;
        }
    }
}
