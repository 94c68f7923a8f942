/*
 * Carries out download and fulfill links by fetching the linked file into the library. The two
 * command classes differ only in which OriginalFile subtype they accept. Execute resolves the URI
 * to an OriginalFile, falling back to a HEAD request for the content type and file name. It then
 * runs DownloadFile on the dispatcher, which starts an asynchronous WebClient download behind a
 * progress dialog. The completion event goes back through the dispatcher, either to report an
 * abnormal end or to add the book and offer to open it. The progress dialog field doubles as the
 * busy flag between these steps.
 */
using System;
using TormeRa.DocumentDescription;
using TormeRa.Pages;
using TormeRa.ViewModels;

namespace TormeRa.Reader
{
    public class FennovanLinkDownloadCommandFactory : FennovanLinkCommandFactory
    {
        protected override string CommandName
        {
            get
            {
                return "download";
            }
        }

        public override FennovanLinkCommand CreateInstance(string linkArgument, LibraryViewModel viewModel, System.Windows.Threading.Dispatcher dispatcher, bool isInternalWebBrowsing)
        {
            return new FennovanLinkDownloadCommand(linkArgument, viewModel, dispatcher, isInternalWebBrowsing);
        }
    }

    public class FennovanLinkDownloadCommand : FennovanLinkFileAcquisitionCommand
    {
        public FennovanLinkDownloadCommand(string linkArgument, LibraryViewModel viewModel, System.Windows.Threading.Dispatcher dispatcher, bool isInternalWebBrowsing)
            : base(linkArgument, viewModel, dispatcher, isInternalWebBrowsing)
        {
        }

        /// <summary>
        /// Accepts only document files, so a download link that resolves to any other subtype makes
        /// Execute return false before anything is fetched.
        /// </summary>
        public override bool IsExpectedFileType(OriginalFile originalFile)
        {
            return ((originalFile != null) && (originalFile is DocumentOriginalFile));
        }
    }

    public class FennovanLinkFileAcquisitionCommand : FennovanLinkCommand
    {
        /// <summary>
        /// These delegate types give Dispatcher.Invoke a signature to bind the object[] arguments
        /// to, in order.
        /// </summary>
        private delegate void PerformDownloadTask(Uri uri, OriginalFile originalFile);
        private delegate void PerformShowDownloadAbnormalEnd(bool wasError);

        /// <summary>
        /// Set from the start of a download until ShowDownloadAbnormalEnd or OpenDownloadedFile
        /// closes it. DownloadFile refuses a second download while it is set.
        /// </summary>
        private DownloadProgressDialogBox m_downloadProgressDialogBox;
        private OriginalFile m_originalFile;
        private readonly Uri m_target;

        NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        public FennovanLinkFileAcquisitionCommand(string linkArgument, LibraryViewModel viewModel, System.Windows.Threading.Dispatcher dispatcher, bool isInternalWebBrowsing)
            : base(viewModel, dispatcher, isInternalWebBrowsing)
        {
            // Any parse failure, including the empty argument from a link with no slash, leaves
            // m_target null, so Execute returns false instead of throwing.
            try
            {
                m_target = new Uri(linkArgument);
            }
            catch (System.Exception)
            {
                m_target = null;
            }
        }

        public override bool Execute()
        {
            if (m_target == null)
                return false;

            // The first attempt uses the URI alone. Only if that yields null does the code make a
            // HEAD request to read the response headers.
            OriginalFile originalFile = OriginalFile.CreateOriginalFile(m_target, ViewModel, IsInternalWebBrowsing);
            if (originalFile == null)
            {
                log.Debug("Preflighting (HEAD req) {0}:", m_target);
                try
                {
                    var request = System.Net.WebRequest.Create(m_target);
                    request.Method = "HEAD";
                    using (var response = request.GetResponse())
                    {
                        var resp = response as System.Net.HttpWebResponse;
                        // A response that is not an HTTP response ends the command with false.
                        if (resp == null)
                        {
                            return false;
                        }
                        string filename = null;
                        string contentDisposition = resp.Headers["Content-Disposition"];
                        if (contentDisposition != null)
                        {
                            System.Net.Mime.ContentDisposition cd = new System.Net.Mime.ContentDisposition(contentDisposition);
                            log.Info("Content-Disposition: '{0}' Filename:{1}", contentDisposition, cd.FileName);
                            filename = cd.FileName;
                        }
                        foreach (string key in resp.Headers.AllKeys)
                        {
                            log.Debug("['{0}'] = '{1}'", key, resp.Headers[key]);
                        }
                        string contentType = resp.ContentType;
                        // The .epub test is case-sensitive and applies only when
                        // Content-Disposition named a file. For example, "book.epub" served as
                        // application/octet-stream is passed on as application/epub+zip.
                        if ((filename != null) && filename.EndsWith(".epub"))
                        {
                            log.Debug("Overriding content-type (probably generic octet-stream); treating .epub file as application/epub+zip");
                            contentType = "application/epub+zip";
                        }
                        originalFile = OriginalFile.CreateOriginalFile(m_target, contentType, ViewModel, IsInternalWebBrowsing, filename);
                        if (originalFile == null)
                            return false;
                    }
                }
                catch (System.Exception exc)
                {
                    // Any failure in the HEAD request or header parsing shows a modal error that
                    // includes the exception text, and the command returns false.
                    new AppMessageDialogBox(App.GetString("Download_ErrorAccessingLink"), exc.Message + App.GetString("Download_ErrorAccessingLinkContactSupport"))
                    {
                        Owner = System.Windows.Application.Current.MainWindow
                    }.ShowDialog();
                    return false;
                }
            }

            if (!IsExpectedFileType(originalFile))
            {
                return false;
            }

            PerformDownloadTask downloadTask = DownloadFile;
            // Dispatcher.Invoke is synchronous, so Execute returns true only after DownloadFile
            // has returned, which includes showing its progress dialog.
            Dispatcher.Invoke(downloadTask, new object[] { m_target, originalFile });
            return true;
        }

        private void DownloadFile(System.Uri uri, OriginalFile originalFile)
        {
            // A set dialog field means an earlier download on this command has not finished, so
            // the new request is dropped after a message.
            if (m_downloadProgressDialogBox != null)
            {
                App.DisplaySimpleMessage("DownloadStillGoingOnTitle", "DownloadStillGoingOnMessage");
                return;
            }

            // Stored for OpenDownloadedFile, which runs later from the completion event. Its
            // Filename is the local path that WebClient writes to.
            m_originalFile = originalFile;
            var webclient = new System.Net.WebClient();
            webclient.DownloadFileCompleted += OnDownloadComplete;
            m_downloadProgressDialogBox = new DownloadProgressDialogBox(webclient, "DownloadProgressTitle", "DownloadProgressMessage")
            {
                Owner = App.Instance.MainWindow
            };
            webclient.DownloadProgressChanged += m_downloadProgressDialogBox.OnDonwloadProgress;
            webclient.DownloadFileAsync(uri, m_originalFile.Filename);
            m_downloadProgressDialogBox.ShowDialog();
        }

        public void OnDownloadComplete(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            // wasError is the negation of e.Cancelled. A cancelled download closes the dialog
            // silently, while a failed one also shows an error message. A result with both an
            // error and the cancel flag counts as cancelled.
            if ((e.Error != null) || (e.Cancelled))
            { 
                PerformShowDownloadAbnormalEnd showDownloadAbnormalEndMethod = ShowDownloadAbnormalEnd;
                Dispatcher.Invoke(showDownloadAbnormalEndMethod, new object[] { !e.Cancelled });
            }
            else
            {
                Dispatcher.Invoke(new System.Action(OpenDownloadedFile));
            }
        }

        private void ShowDownloadAbnormalEnd(bool wasError)
        {
            // Clearing the field after closing lets a later DownloadFile on this command proceed.
            // The external activation location is also reset here.
            m_downloadProgressDialogBox.Close();
            m_downloadProgressDialogBox = null;
            App.Instance.ExternalActivationLocation = null;
            if (wasError)
            {
                App.DisplaySimpleMessage("DonwloadProgressErrorTitle", "DownloadProgressErrorMessage");
            }
        }

        private void OpenDownloadedFile()
        {
            m_downloadProgressDialogBox.Close();
            m_downloadProgressDialogBox = null;
            if (!m_originalFile.AddOriginalFile())
            {
                // ADD BOOK errors are handled in its method so simply return
                return;
            }
            // When the app was started by an external URL activation, the book opens at once.
            // Otherwise the user is asked, and IsInternalWebBrowsing chooses the dialog's button
            // text key.
            if (App.Instance.ExternalActivation is TormeRa.Infractructure.ExternalActivation.ExternalActivationUrl)
            {
                m_originalFile.OpenOriginalFile();
            }
            else
            {
                var openBookDialogBox = new OpenDownloadedBookDialogBox(IsInternalWebBrowsing ? 
                                                    "DownloadMoreButton" : "DownloadedBookClose")
                {
                    Owner = App.Instance.MainWindow
                };
                openBookDialogBox.ShowDialog();
                if (openBookDialogBox.ReadNow)
                {
                    m_originalFile.OpenOriginalFile();
                }
            }
        }

        /// <summary>
        /// The base rule accepts any non-null file, and the download and fulfill subclasses each
        /// narrow it to one subtype.
        /// </summary>
        public virtual bool IsExpectedFileType(OriginalFile originalFile)
        {
            return (originalFile != null);
        }
    }

    public class FennovanLinkFulfillCommandFactory : FennovanLinkCommandFactory
    {
        protected override string CommandName
        {
            get
            {
                return "fulfill";
            }
        }

        public override FennovanLinkCommand CreateInstance(string linkArgument, LibraryViewModel viewModel, System.Windows.Threading.Dispatcher dispatcher, bool isInternalWebBrowsing)
        {
            return new FennovanLinkFulfillCommand(linkArgument, viewModel, dispatcher, isInternalWebBrowsing);
        }
    }

    public class FennovanLinkFulfillCommand : FennovanLinkFileAcquisitionCommand
    {
        public FennovanLinkFulfillCommand(string linkArgument, LibraryViewModel viewModel, System.Windows.Threading.Dispatcher dispatcher, bool isInternalWebBrowsing)
            : base(linkArgument, viewModel, dispatcher, isInternalWebBrowsing)
        {
        }

        public override bool IsExpectedFileType(OriginalFile originalFile)
        {
            // Accepts only AcsmOriginalFile, so a fulfill link must resolve to that type or
            // Execute returns false.
            return ((originalFile != null) && (originalFile is AcsmOriginalFile));
        }
    }

}
