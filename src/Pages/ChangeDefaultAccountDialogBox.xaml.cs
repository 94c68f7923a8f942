/*
 * Lists the known user accounts and lets the user choose a default one. AccountItem turns each
 * activation record into a display line and keeps its UserId. The dialog fills the list from the
 * app's activator and preselects the first entry. OK stores the chosen UserId in DefaultUserId for
 * the caller.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TormeRa.Controls;
using TormeRa.Reader;

namespace TormeRa.Pages
{
    public class AccountItem
    {
        private readonly string m_text;
        private readonly string m_userId;

        public string Text { get { return m_text; } }

        public string UserId { get { return m_userId; } }

        public AccountItem(ActivationInfo activationInfo)
        {
            // The resource mask receives Username as argument {0} and Authority as argument {1};
            // the list shows this through DisplayMemberPath Text.
            m_text = String.Format(App.GetString("ChangeDefaultAccountMask"), activationInfo.Username,
                                   activationInfo.Authority);
            m_userId = activationInfo.UserId;
        }
    }

    /// <summary>
    /// Interaction logic for ChangeDefaultAccountDialogBox.xaml
    /// </summary>
    public partial class ChangeDefaultAccountDialogBox : ReaderDialog
    {
        public string DefaultUserId { get; private set; }

        public ChangeDefaultAccountDialogBox() 
        {
            InitializeComponent();

            ActivationInfo[] userInfos = App.Instance.Activator.GetActivationInfos();
            // Construction fails when no account exists.
            if (userInfos.Length < 1)
                throw new InvalidOperationException(
                    "You shouldn't call the ChangeDefaultAccount dialog box if you have only one (or less) user account.");

            // Fill the account list
            foreach (ActivationInfo ai in userInfos)
                AccountList.Items.Add(new AccountItem(ai));

            // Select the first account by default
            AccountList.SelectedIndex = 0;
            // Stays empty unless OK is clicked, so an empty value tells the caller that no account
            // was chosen.
            DefaultUserId = String.Empty;
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            AccountItem accountItem = AccountList.SelectedItem as AccountItem;
            // Empty when no item is selected.
            DefaultUserId = accountItem != null ? accountItem.UserId : String.Empty;
            Close();
        }
    }
}
