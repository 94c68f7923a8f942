/*
 * Asks whether to open a book that has just been downloaded. ReadNow becomes true only through the
 * read-now button; every other way of closing leaves it false. The caller reads ReadNow after the
 * dialog has closed.
 */
namespace TormeRa.Pages
{
    using System.Windows;

    using TormeRa.Controls;

    using NLog;

    /// <summary>
    /// The open downloaded book dialog box.
    /// </summary>
    public partial class OpenDownloadedBookDialogBox : ReaderDialog
    {
        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="OpenDownloadedBookDialogBox"/> class.
        /// </summary>
        /// <param name="closeTextResourceId">The close text resource id.</param>
        public OpenDownloadedBookDialogBox(string closeTextResourceId)
            : base()
        {
            InitializeComponent();
            // The caller picks the wording of the second button through a resource id.
            this.DownloadMoreButton.Content = App.GetString(closeTextResourceId);
            // Starts false, so closing the window by any other means counts as "not now".
            this.ReadNow = false;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets a value indicating whether read now.
        /// </summary>
        public bool ReadNow { get; private set; }

        #endregion

        #region Methods

        /// <summary>
        /// The on download more click.
        /// </summary>
        /// <param name="sender"> The sender. </param>
        /// <param name="e"> The event arguments. </param>
        private void OnDownloadMoreClick(object sender, RoutedEventArgs e)
        {
            // Closes without touching ReadNow, so it stays false.
            this.Close();            
        }

        /// <summary>
        /// The on read now click.
        /// </summary>
        /// <param name="sender"> The sender. </param>
        /// <param name="e"> The event arguments. </param>
        private void OnReadNowClick(object sender, RoutedEventArgs e)
        {
            // Set before Close, so the caller sees true once the dialog has returned.
            this.ReadNow = true;
            this.Close();
        }

        #endregion
    }
}
