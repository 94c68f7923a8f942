/*
 * Collects a user name and a password. The OK button sets DialogResult to true, after which the
 * caller reads Username and Password. Both properties read the controls directly, so they stay
 * available while the instance is kept.
 */
namespace TormeRa.Pages
{
    using System.Windows;

    /// <summary>
    /// Interaction logic for PassHashDialogBox.xaml
    /// </summary>
    public partial class PassHashDialogBox
    {
        #region Public Properties

        /// <summary>
        /// Gets the password.
        /// </summary>
        public string Password
        {
            get
            {
                // Returns the PasswordBox content as plain text each time it is read.
                return this.PasswordTextBox.Password;
            }
        }

        /// <summary>
        /// Gets the user name.
        /// </summary>
        public string Username
        {
            get
            {
                // Read from the text box as typed, without trimming.
                return this.UsernameTextBox.Text;
            }
        }

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="PassHashDialogBox"/> class.
        /// </summary>
        public PassHashDialogBox()
        {
            this.InitializeComponent();
        }

        #endregion

        #region Methods

        /// <summary>
        /// The on ok click.
        /// </summary>
        /// <param name="sender"> The sender.  </param>
        /// <param name="e"> The e.  </param>
        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            // Only OK yields true; closing the window any other way leaves DialogResult unset.
            this.DialogResult = true;
            this.Close();
        }

        #endregion
    }
}
