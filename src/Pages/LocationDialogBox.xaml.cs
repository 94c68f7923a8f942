/*
 * Takes a page name typed by the user, resolves it to a page index through the view model's page
 * manager and jumps there. The dialog closes only when the jump succeeds; otherwise it stays open
 * with the cursor back in the now-empty text box.
 */
using TormeRa.ViewModels;

namespace TormeRa.Pages
{
    using System.Windows;

    /// <summary>
    /// Interaction logic for LocationDialogBox.xaml
    /// </summary>
    public partial class LocationDialogBox
    {
        #region Fields

        /// <summary>
        /// The view model.
        /// </summary>
        private readonly ReaderViewModel m_viewModel;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="LocationDialogBox"/> class.
        /// </summary>
        /// <param name="viewModel"> The view model. </param>
        public LocationDialogBox(ReaderViewModel viewModel)
        {
            InitializeComponent();

            m_viewModel = viewModel;
            // Focus is set in the constructor so the user can type the page name straight away.
            LocationTextBox.Focus();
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
            // Closes only on a successful jump; a failed lookup leaves the dialog open for another
            // try.
            if (TryGoToLocation())
            {
                Close();
            }
            else
            {
                LocationTextBox.Focus();
            }
        }

        /// <summary>
        /// The try go to location.
        /// </summary>
        /// <returns> The try go to location.  </returns>
        private bool TryGoToLocation()
        {
            if (string.IsNullOrEmpty(LocationTextBox.Text))
            {
                return false;
            }

            var page = LocationTextBox.Text;

            // The box is cleared before the lookup, so after a failed attempt the typed text is
            // gone and the box is empty.
            LocationTextBox.Clear();
            // Normalises the input before lookup, e.g. " XII " becomes "xii".
            page = page.Trim().ToLower();
            var goToPage = m_viewModel.DocumentPageManager.GetPageFromPageName(page);
            // Any negative index means no page matched, so no navigation happens and the method
            // returns false.
            if (goToPage >= 0)
            {
                m_viewModel.GoToPage(goToPage, true);
            }

            return goToPage >= 0;
        }

        #endregion
    }
}
