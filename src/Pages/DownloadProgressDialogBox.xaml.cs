/*
 * Shows progress for a download that a WebClient runs for the caller. The dialog never starts the
 * download and never subscribes itself, so the caller must attach OnDonwloadProgress to the
 * client's progress event. Cancel stops the client's asynchronous operation and closes the window.
 */
using TormeRa.Controls;
using System.Data;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Net;

namespace TormeRa.Pages
{
    /// <summary>
    /// Interaction logic for DownloadProgressDialogBox.xaml
    /// </summary>
    public partial class DownloadProgressDialogBox : ReaderDialog
    {
        /// <summary>
        /// The client is held only so that Cancel can stop its download.
        /// </summary>
        private readonly WebClient m_webClient;

        public DownloadProgressDialogBox(WebClient webClient, string progressTitleResourceId, string progressMessageResourceId)
        {
            InitializeComponent();

            m_webClient = webClient;

            ProgressTitle.Text = App.GetString(progressTitleResourceId);
            ProgressMessage.Text = App.GetString(progressMessageResourceId);
        }
        /// <summary>
        /// ProgressPercentage runs from 0 to 100, which matches the bar's Minimum and Maximum in
        /// the XAML, so it is copied without scaling.
        /// </summary>
        public void OnDonwloadProgress(object sender, DownloadProgressChangedEventArgs e)
        {
            DownloadProgressBar.Value = e.ProgressPercentage;
        }
        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            m_webClient.CancelAsync();
            Close();
        }
    }
}
