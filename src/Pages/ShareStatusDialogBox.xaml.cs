/*
 * Shows the progress and result of sending a note through a WebClient that the caller owns. The
 * caller wires OnUploadProgress to the upload events and calls IsCompleted with the result. Both
 * may run off the UI thread, so they marshal onto the dispatcher. Before completion the cancel and
 * close buttons cancel the upload; afterwards they only close. A launch button appears only when a
 * client URL was supplied, and it opens that URL.
 */
namespace TormeRa.Pages
{
    using System;
    using System.Net;
    using System.Windows;

    using System.Windows.Threading;
    using System.Diagnostics;

    using NLog;

    /// <summary>
    /// Shows the progress and the result of sharing a note.
    /// </summary>
    public partial class ShareStatusDialogBox
    {
        /// <summary>
        /// Set by IsCompleted; it makes the buttons stop cancelling the upload and allows the
        /// launch button to act.
        /// </summary>
        private bool downloadCompleted;

        /// <summary>
        /// Supplied by the caller and only ever cancelled here, never disposed.
        /// </summary>
        private readonly WebClient m_webClient;

        private string notePath;

        /// <summary>
        /// Launch target; the launch button is shown only when it is non-empty.
        /// </summary>
        private string oneNoteClientUrl;

        private string oneNoteWebUrl;

        private NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        public void OnUploadProgress(object sender, UploadProgressChangedEventArgs e) {
            this.log.Debug("Share UploadProgress: Sent: {0}/{1}  Recv: {2}/{3}  Progress: {4}",
                e.BytesSent, e.TotalBytesToSend,
                e.BytesReceived, e.TotalBytesToReceive,
                e.ProgressPercentage
                );
            // Uses the same marshalling as ProgressBarDialogBox; the percentage (0–100) matches
            // the bar's range.
            if (!this.Dispatcher.CheckAccess()) {
                this.Dispatcher.Invoke(() => {
                    this.DownloadProgressBar.Value = e.ProgressPercentage; // update the progress bar
                }, DispatcherPriority.Send);
            } else {
                this.DownloadProgressBar.Value = e.ProgressPercentage; // update the progress bar
            }
        }
        /// <summary>
        /// Called when it's complete, to let us change the dialog
        /// </summary>
        public void IsCompleted(string pathCreated,string clientUrl=null, string webUrl = null) {
            // The fields are set on the calling thread; the UI changes follow through a
            // synchronous Invoke.
            downloadCompleted = true;
            this.notePath = pathCreated;
            this.oneNoteClientUrl = clientUrl;
            this.oneNoteWebUrl = webUrl;
            this.Dispatcher.Invoke(() => {
                this.ProgressTitle.Text = App.GetString("ShareProgressTitleSent");
                // The created note path fills the caption's first placeholder.
                this.ProgressMessage.Text = string.Format(App.GetString("ShareProgressMessageSentCaption"), this.notePath);
                this.CancelButton.Content = App.GetString("ShareProgressOK");
                // Without a client URL the launch button stays collapsed.
                if (!string.IsNullOrEmpty(this.oneNoteClientUrl)) {
                    this.LaunchAppButton.Visibility = Visibility.Visible;
                }
            } );
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ShareStatusDialogBox"/> class.
        /// </summary>
        /// <param name="webClient">The web client.</param>
        public ShareStatusDialogBox(WebClient webClient)
        {
            this.m_webClient = webClient;
            this.InitializeComponent();
            // Initial "sending" texts, replaced by IsCompleted once the send has finished.
            this.ProgressTitle.Text = App.GetString("ShareProgressTitleSending");
            this.ProgressMessage.Text = App.GetString("ShareProgressMessageSending");
        }

        /// <summary>
        /// Called when cancel is clicked, we've finished successfully, or we're done + clicked "ok" in the error dialog
        /// </summary>
        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            // Both the cancel and the close button use this handler. Cancelling happens only
            // before completion; an exception from CancelAsync is logged and the dialog still
            // closes.
            if (!downloadCompleted) {
                try {
                    if (m_webClient != null) { // should only happen in error case where everything is disposed already, or maybe debug
                        this.m_webClient.CancelAsync();
                    }
                } catch (Exception ex) {
                    this.log.Warn(ex, "Exception trying to CancelAsync on webclient: " + ex.Message);
                }
            }
            this.Close();
        }

        private void OnLaunchAppClick(object sender, RoutedEventArgs e) {
            // A second guard besides the hidden button: nothing is launched before completion or
            // without a client URL.
            if (!downloadCompleted || string.IsNullOrEmpty(oneNoteClientUrl)) {
                return;
            }

            this.log.Info("Launching {0}", oneNoteClientUrl);
            // Hands the URL to the shell, which opens it with the handler registered for its
            // scheme.
            Process.Start(oneNoteClientUrl);
            this.Close();


        }
    }
}
