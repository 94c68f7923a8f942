/*
 * Collects a new sign-in account's login, password and chosen sign-in method from the dialog's
 * controls and hands them to the AuthorizationDialogBox base through overridden properties. The
 * constructor lists the accounts already on the device, or collapses that list and shrinks the
 * window when there are none. CheckExtraConditions refuses to continue until a sign-in method is
 * picked. The same namespace also holds small helpers: ISettingTab and its two implementations
 * show or hide settings panels, and CloudServerChoice ties a server string to the radio button
 * that selects it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TormeRa.Controls;
using TormeRa.Reader;
using TormeRa.ViewModels;

namespace TormeRa.Pages
{
    public partial class AddAccountDialogBox : AuthorizationDialogBox
    {
        /// <summary>
        /// Read from MainCanvas's DataContext with "as", so it yields null rather than throwing
        /// when that DataContext is not an AuthorizationViewModel.
        /// </summary>
        protected override AuthorizationViewModel ViewModel
        {
            get { return MainCanvas.DataContext as AuthorizationViewModel; }
        }

        public override string LoginId
        {
            get { return LoginIdTextBox.Text; }
        }

        public override string Password
        {
            get { return PasswordTextBox.Password; }
        }

        public override string VendorId
        {
            get
            {
                // The combo box index is mapped to a descriptor through the view model. For
                // example, index -1 (nothing chosen) returns an empty string before the view model
                // is asked.
                int selectedIndex = VendorIdComboBox.SelectedIndex;
                if (selectedIndex < 0)
                {
                    return String.Empty;
                }

                SignInMethodDescriptor descriptor = ViewModel.GetSignInMethodDescriptor(selectedIndex);
                // An index the view model has no descriptor for also yields an empty string rather
                // than null.
                if (descriptor == null)
                {
                    return String.Empty;
                }

                return descriptor.Method;
            }
        }

        public AddAccountDialogBox()
        {
            InitializeComponent();

            Initialize();
            ViewModel.PopulateSignInDescriptors(Dispatcher);

            // No activation infos means no account exists yet. The existing-accounts list is then
            // collapsed and the window is set to a fixed height of 344, so the collapsed list
            // leaves no empty space.
            if (App.Instance.Activator.GetActivationInfos().Length == 0) // means this device is NOT activated
            {
                AccountListCanvas.Visibility = Visibility.Collapsed;
                Height = 344;
            }
            else
            {
                foreach (ActivationInfo activationInfo in App.Instance.Activator.GetActivationInfos())
                {
                    // Each row is the localized mask filled with the username and the authority as
                    // the first and second format arguments, with a leading space.
                    IdsList.Items.Add(" " + String.Format(App.GetString("AddAccountUsernameMask"),
                        activationInfo.Username,
                        activationInfo.Authority));
                }
            }
        }

        /// <summary>
        /// Returns false after showing a warning when no sign-in method is selected, and true
        /// otherwise.
        /// </summary>
        protected override bool CheckExtraConditions()
        {
            // check vendor id
            if (VendorIdComboBox.SelectedIndex < 0)
            {
                DisplayWarningMessage("NoVendorIdSelectedTitle", "NoVendorIdSelectedMessage");
                return false;
            }

            return true;
        }

        public override void DisplayNoInternetConnection()
        {
            DisplayWarningMessage("AddAccountNotConnectedTitle", "AddAccountNotConnectedMessage");
        }
    }

    /// <summary>
    /// Lets the settings dialog show or hide a tab's content without knowing how many panels that
    /// tab uses.
    /// </summary>
    public interface ISettingTab
    {
        bool IsVisible { set; get; }
    }

    public class RegularSettingTab : ISettingTab
    {
        private readonly StackPanel m_settingTab;

        public bool IsVisible
        {
            get
            {
                return m_settingTab.Visibility == Visibility.Visible;
            }

            set
            {
                // Hidden rather than Collapsed, so a hidden panel still keeps its layout space.
                m_settingTab.Visibility =
                    value ? Visibility.Visible : Visibility.Hidden;
            }
        }

        public RegularSettingTab(StackPanel settingTab)
        {
            m_settingTab = settingTab;
        }
    }

    public class AuthorizationSettingTab : ISettingTab
    {
        private readonly StackPanel m_authorizeSettingTab;
        private readonly StackPanel m_deauthorizeSettingTab;

        public bool IsVisible {
            get
            {
                // Reports visible when either of the two panels is showing.
                return m_authorizeSettingTab.Visibility == Visibility.Visible
                       || m_deauthorizeSettingTab.Visibility == Visibility.Visible;
            }

            set
            {
                if (!value)
                {
                    m_authorizeSettingTab.Visibility = Visibility.Hidden;
                    m_deauthorizeSettingTab.Visibility = Visibility.Hidden;
                    return;
                }
                
                // Each time the tab is shown, activation is checked again, so exactly one panel is
                // visible. Deauthorize is shown when the device is activated, and authorize
                // otherwise. Setting true again after an activation change swaps the panels.
                if (App.Instance.Activator.IsActivated())
                {
                    m_deauthorizeSettingTab.Visibility = Visibility.Visible;
                    m_authorizeSettingTab.Visibility = Visibility.Hidden;
                    return;
                }
                
                m_authorizeSettingTab.Visibility = Visibility.Visible;
                m_deauthorizeSettingTab.Visibility = Visibility.Hidden;
            }
        }

        public AuthorizationSettingTab(StackPanel authorizeSettingTab, StackPanel deauthorizeSettingTab)
        {
            m_authorizeSettingTab = authorizeSettingTab;
            m_deauthorizeSettingTab = deauthorizeSettingTab;
        }
    }

    /// <summary>
    /// Pairs a server string with the radio button that represents it. SetChecked only checks that
    /// button and relies on the radio group to clear the others.
    /// </summary>
    public class CloudServerChoice
    {
        private readonly string m_server;
        private readonly RadioButton m_radioButton;

        public string Server
        {
            get { return m_server; }
        }

        public CloudServerChoice(string server, RadioButton radioButton)
        {
            m_server = server;
            m_radioButton = radioButton;
        }

        public void SetChecked()
        {
            m_radioButton.IsChecked = true;
        }
    }
}
