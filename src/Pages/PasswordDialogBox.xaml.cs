/*
 * Asks for a single password. The OK button sets DialogResult to true, and the caller then reads
 * Password, which comes straight from the PasswordBox.
 */
namespace TormeRa.Pages
{
    using System.Windows;

    /// <summary>
    /// Interaction logic for PasswordDialogBox.xaml
    /// </summary>
    public partial class PasswordDialogBox
    {
        #region Public Properties

        /// <summary>
        /// Gets the password.
        /// </summary>
        public string Password
        {
            get
            {
                // Read live from the control, so the value is still there after closing while the
                // instance is kept.
                return this.PasswordTextBox.Password;
            }
        }

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="PasswordDialogBox"/> class.
        /// </summary>
        public PasswordDialogBox()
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
            // Only OK yields true; any other close leaves DialogResult unset.
            this.DialogResult = true;
            this.Close();
        }

        #endregion
    }
}
