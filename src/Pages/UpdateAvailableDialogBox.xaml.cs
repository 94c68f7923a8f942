/*
 * Shows an available application update and, if the user accepts, downloads the installer to the
 * temp folder and runs it. The constructor fills the labels from the version record and styles the
 * severity label by priority. The Yes handler closes this dialog and starts an asynchronous
 * download, with progress shown in a modal dialog. The completion handler closes that progress
 * dialog and queues one of three follow-up messages on the dispatcher captured at construction.
 * Only a successful download leads to launching the installer and shutting the app down.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using TormeRa.Controls;
using TormeRa.NetMessaging;
using TormeRa.Settings;
using TormeRa.Utilities;
using NLog;

namespace TormeRa.Pages {
    /// <summary>
    /// Interaction logic for UpdateAvailableDialogBox.xaml
    /// </summary>
    public partial class UpdateAvailableDialogBox : ReaderDialog {
        private NLog.Logger log = LogManager.GetCurrentClassLogger();
        private readonly string m_updateUrl;
        /// <summary>
        /// Dispatcher of the thread that built the dialog; the completion handler queues its
        /// follow-up messages through it instead of running them inline.
        /// </summary>
        private readonly Dispatcher m_dispatcher;
        private readonly WinAppVersion m_version;
        /// <summary>
        /// Set in OnYesClick before the download starts, then read on completion to check that the
        /// file exists and to launch it.
        /// </summary>
        private string m_installerPath;
        /// <summary>
        /// Non-null only between the start of a download and its completion.
        /// </summary>
        private DownloadProgressDialogBox m_downloadProgressDialogBox;

        public UpdateAvailableDialogBox(WinAppVersion version) {
            InitializeComponent();
            // The same URL serves both the browser link and the direct download.
            m_updateUrl = string.Format("https://{0}/winapp/latest",App.LanvovexHost);
            m_dispatcher = Dispatcher.CurrentDispatcher;
            m_version = version;
            MessageTextBlock.Text = version.ChangeLog;
            LabelVersionNumber.Content = version.Version;
            LabelVersionReleaseDate.Content = version.ReleaseDate.ToShortDateString();
            SetCriticalityLabel(LabelVersionUpdateType);
            log.Debug("Initialized UpdateAvailableDialog for update {0} date:{1} priority:{2}",m_version.Version,m_version.ReleaseDate,m_version.Priority);
            var isWindow10 = Windows10Detector.IsWindows10();
            // Only on Windows 10 does the dialog grow by 20 units to make room for the extra
            // prompt and button; otherwise they keep their XAML visibility.
            if (isWindow10) {
                this.Height += 20;
                TextBlockTryWindows10.Visibility = isWindow10 ? Visibility.Visible : Visibility.Collapsed;
                ButtonTryWindows10.Visibility = isWindow10 ? Visibility.Visible : Visibility.Collapsed;
            }

        }

        /// <summary>
        /// A non-blank message in the version record replaces the text. Otherwise priority picks
        /// it: below 3 normal, 3 to 6 important, 7 and up critical; priority 5 passes only the
        /// first check. Colour and weight follow priority alone, so a custom message still gets its
        /// priority's styling.
        /// </summary>
        private void SetCriticalityLabel(Label upLabel) {
            var severityMsg = App.GetString("UpdateSeverityNormal");
            if (!string.IsNullOrWhiteSpace(m_version.Message)) {
                severityMsg = m_version.Message;
            }
            else {

                if (m_version.Priority >= 3) {
                    severityMsg = App.GetString("UpdateSeverityImportant");
                }
                // Tested after the >= 3 check so a higher priority overwrites the important text.
                if (m_version.Priority >= 7) {
                    severityMsg = App.GetString("UpdateSeverityCritical");
                }
            }
            upLabel.Content = severityMsg;
            if (m_version.Priority < 3) {
                upLabel.Foreground = new SolidColorBrush(System.Windows.Media.Colors.CadetBlue);
            }
            else if (m_version.Priority < 7) {
                upLabel.FontStyle = FontStyles.Italic;
                upLabel.Foreground = new SolidColorBrush(System.Windows.Media.Colors.ForestGreen);
            }
            else {
                upLabel.FontWeight = FontWeights.Bold;
                upLabel.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Crimson);
            }
        }

        private void OnUpdateLinkClick(object sender, RoutedEventArgs e) {
            Close();
            Process.Start(m_updateUrl);

        }


        private void OnYesClick(object sender, RoutedEventArgs e) {

            log.Info("User accepted download of update {0}",m_version.Version);
            Close();
            // Cleared here, and again on the cancel and failure paths of the completion handler.
            PersistentSettings.Instance.LastServerMessageTimestamp = null;
            var client = new WebClient();
            var uri = new Uri(m_updateUrl);
            var outputFileName = string.Format("Lanvovex-{0}-Update.exe",m_version.Version);
            m_installerPath = Path.Combine(Path.GetTempPath(), outputFileName);
            log.Info("Downloading update to {1}",m_version.Version,m_installerPath);
            // Both handlers are attached before DownloadFileAsync so no progress or completion
            // event can be missed.
            client.DownloadFileCompleted += OnInstallerDownloadCompleted;
            m_downloadProgressDialogBox = new DownloadProgressDialogBox(client, "UpdateDownloadProgressTitle", "UpdateDownloadProgressMessage");
            m_downloadProgressDialogBox.Owner = App.Instance.MainWindow;
            client.DownloadProgressChanged+=m_downloadProgressDialogBox.OnDonwloadProgress;
            client.DownloadFileAsync(uri,m_installerPath);
            // Modal until closed, which the completion handler does once the download ends.
            m_downloadProgressDialogBox.ShowDialog();
        }


        private void OnNoClick(object sender, RoutedEventArgs e) {
            log.Info("User rejected update; closing update available dialog");
            Close();
        }

        private void OnInstallerDownloadCompleted(object sender, AsyncCompletedEventArgs e) {
            ((WebClient) sender).Dispose();
            m_downloadProgressDialogBox.Close();
            m_downloadProgressDialogBox = null;
            if (e.Cancelled) {
                log.Info("User cancelled download of update");
                PersistentSettings.Instance.LastServerMessageTimestamp = null;
                m_dispatcher.BeginInvoke((Action)DisplayDownloadCancelledMessage);
            }
            else if (e.Error != null || !File.Exists(m_installerPath)) {
                PersistentSettings.Instance.LastServerMessageTimestamp = null;
                if (e.Error != null)
                    log.Error(e.Error,"Problem trying to download update {0} from {1}",m_installerPath,m_updateUrl);
                else
                    log.Error("No exception on download, but installer {0} doesn't exist after completion?",m_installerPath);
                m_dispatcher.BeginInvoke((Action) DisplayDownloadErrorMessage);
            }
            else {
                // Reached only when there was no error or cancellation and the installer file
                // exists.
                m_dispatcher.BeginInvoke((Action) DisplayRestartAppMessage);
            }

        }

        private void DisplayDownloadErrorMessage() {
            App.DisplaySimpleMessage("UpdateDownloadFailedTitle","UpdateDownloadFailedMessage");
        }
        private void DisplayDownloadCancelledMessage() {
            App.DisplaySimpleMessage("UpdateDownloadCancelledTitle","UpdateDownloadCancelledMessage");
        }

        /// <summary>
        /// Shows the message before starting the installer, then shuts the app down.
        /// </summary>
        private void DisplayRestartAppMessage() {
            App.DisplaySimpleMessage("UpdateCloseAppTitle", "UpdateCloseAppMessage");
            log.Info("Running update installer {0} and shutting down", m_installerPath);
            Process.Start(m_installerPath);
            App.Instance.Shutdown();
        }

        private void OnTryWindows10Click(object sender, RoutedEventArgs e) {
            // Passed to the shell, which opens the link with its default handler.
            Process.Start("https://www.microsoft.com/store/apps/9nblggh4xfhr");
        }
    }
}
