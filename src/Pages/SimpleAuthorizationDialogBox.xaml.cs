/*
 * Code-behind for a dialog whose one window holds two panels, login and create-account, and
 * switches between them by changing their visibility. The overridden LoginId and Password read
 * from whichever panel is showing, so the inherited members read the right fields in either mode.
 * Pressing Enter moves focus along each panel's fields and then submits. Each password box copies
 * its value into the view model and shows or hides its placeholder. The view model is reset when
 * the dialog opens and when the user returns to login.
 */
using System.Windows;
using System.Windows.Input;
using TormeRa.ViewModels;


namespace TormeRa.Pages
{
    /// <summary>
    /// Interaction logic for SimpleAuthorizationDialogBox.xaml
    /// </summary>
    public partial class SimpleAuthorizationDialogBox : Controls.AuthorizationDialogBox
    {
        private bool _isCreateAccountHidden;

        protected override AuthorizationViewModel ViewModel => DataContext as AuthorizationViewModel;
        /// <summary>
        /// Any create-account panel state other than Visible counts as login mode, so the username
        /// box supplies the ID; in create-account mode the e-mail box does.
        /// </summary>
        public override string LoginId => StackPanelCreateAccount.Visibility != Visibility.Visible ? LoginIdTextBox.Text : YourEmailTextBox.Text;
        public override string Password => StackPanelCreateAccount.Visibility != Visibility.Visible ? PasswordTextBox.Password : CreateAccountPasswordTextBox.Password;
        public override string VendorId => App.IsDebugServer ? "LanvovexTest" : "Lanvovex";
        /// <summary>
        /// The setter hides only the Create account button, not the panel, and uses Collapsed so
        /// the button also gives up its layout space.
        /// </summary>
        public bool IsCreateAccountHidden
        {
            get { return _isCreateAccountHidden; }
            set
            {
                _isCreateAccountHidden = value;
                ButtonCreateAccount.Visibility = _isCreateAccountHidden ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        private readonly NLog.Logger _log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// InitializeComponent must run first because the named controls used below are created
        /// there. ViewModel is null unless DataContext holds an AuthorizationViewModel by the time
        /// Reset is called.
        /// </summary>
        public SimpleAuthorizationDialogBox()
        {
            _log.Info("SimpleAuthorizationDialogBox ctor");
            InitializeComponent();
            Initialize();
            LoginIdTextBox.Focus();
            ViewModel.Reset();
        }

        /// <summary>
        /// No extra conditions apply to this dialog, so the check always passes.
        /// </summary>
        protected override bool CheckExtraConditions()
        {
            return true;
        }

        public override void DisplayNoInternetConnection()
        {
            DisplayWarningMessage("NotConnectedTitle", "NotConnectedMessage");
        }
        private void OnForgotPasswordClick(object sender, RoutedEventArgs e)
        {
            // The resource holds a URL template; its {0} is filled with App.LanvovexHost, and
            // Process.Start hands the result to the shell's default handler.
            System.Diagnostics.Process.Start(string.Format(App.GetString("AuthorizationForgotPasswordUrl"), App.LanvovexHost));
        }

        private void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            // The placeholder is a TextBlock layered over the PasswordBox that ignores clicks; it
            // is shown only while the password is empty.
            TextBlockPasswordPlaceholder.Visibility = PasswordTextBox.Password.Length > 0 ?
                Visibility.Collapsed : Visibility.Visible;
        }

        private void OnTextBoxUsernameKeyUp(object sender, KeyEventArgs keyRoutedEventArgs)
        {
            // A blank or whitespace-only username keeps focus in place, so Enter never skips an
            // empty field.
            if (keyRoutedEventArgs.Key == Key.Return && !string.IsNullOrWhiteSpace(LoginIdTextBox.Text))
            {
                PasswordTextBox.Focus();
            }
        }

        private void OnPasswordBoxUsernameKeyUp(object sender, KeyEventArgs keyRoutedEventArgs)
        {
            if (keyRoutedEventArgs.Key == Key.Return && !string.IsNullOrWhiteSpace(PasswordTextBox.Password))
            {
                // Enter takes the same path as the Sign in button, but only when the password is
                // not blank.
                OnOkClick(this, keyRoutedEventArgs);
            }
        }

        private void OnSkipClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Switching panels keeps whatever was typed on the login side; only returning through
        /// OnAlreadyHaveAccountClick resets the view model.
        /// </summary>
        protected void OnCreateAccountClick(object sender, RoutedEventArgs e)
        {
            StackPanelCreateAccount.Visibility = Visibility.Visible;
            StackPanelLogin.Visibility = Visibility.Collapsed;
        }

        private void OnCreateAccountTextBoxUsernameKeyUp(object sender, KeyEventArgs keyRoutedEventArgs)
        {
            // The create-account focus chain runs from full name to e-mail, then password, then
            // repeat password, and each step needs a non-blank field.
            if (keyRoutedEventArgs.Key == Key.Return && !string.IsNullOrWhiteSpace(FullNameTextBox.Text))
            {
                YourEmailTextBox.Focus();
            }
        }
        private void OnCreateAccountTextBoxYourEmailKeyUp(object sender, KeyEventArgs keyRoutedEventArgs)
        {
            if (keyRoutedEventArgs.Key == Key.Return && !string.IsNullOrWhiteSpace(YourEmailTextBox.Text))
            {
                CreateAccountPasswordTextBox.Focus();
            }
        }

        private void OnCreateAccountPasswordBoxUsernameKeyUp(object sender, KeyEventArgs keyRoutedEventArgs)
        {
            if (keyRoutedEventArgs.Key == Key.Return && !string.IsNullOrWhiteSpace(CreateAccountPasswordTextBox.Password))
            {
                CreateAccountRepeatPasswordTextBox.Focus();
            }
        }

        private void OnCreateAccountRepeatPasswordBoxUsernameKeyUp(object sender, KeyEventArgs keyRoutedEventArgs)
        {
            if (keyRoutedEventArgs.Key == Key.Return && !string.IsNullOrWhiteSpace(CreateAccountRepeatPasswordTextBox.Password))
            {
                // Enter in the last field runs the same command that the panel's Create account
                // button binds to.
                ViewModel.CreateAccountCommand.Execute(null);
            }
        }


        private void OnCreateAccountPasswordChanged(object sender, RoutedEventArgs e)
        {
            TextBlockCreateAccountPasswordPlaceholder.Visibility = CreateAccountPasswordTextBox.Password.Length > 0 ?
                Visibility.Collapsed : Visibility.Visible;
            // PasswordBox.Password is not a dependency property and cannot be bound, so it is
            // copied into the view model on every change.
            ViewModel.CreateAccountPassword = CreateAccountPasswordTextBox.Password;
        }

        private void OnCreateAccountRepeatPasswordChanged(object sender, RoutedEventArgs e)
        {
            TextBlockCreateAccountRepeatPasswordPlaceholder.Visibility = CreateAccountRepeatPasswordTextBox.Password.Length > 0 ?
                Visibility.Collapsed : Visibility.Visible;
            ViewModel.CreateAccountRepeatPassword = CreateAccountRepeatPasswordTextBox.Password;
        }

        private void OnAlreadyHaveAccountClick(object sender, RoutedEventArgs e)
        {
            StackPanelLogin.Visibility = Visibility.Visible;
            StackPanelCreateAccount.Visibility = Visibility.Collapsed;
            // The reset runs after the panels swap, so leaving create-account mode discards that
            // mode's state in the view model.
            ViewModel.Reset();
        }
    }
}
