/*
 * A progress window that the user cannot dismiss. The close button is suppressed on load, and
 * Closing is cancelled until Done sets allowClose. Progress and text updates may come from any
 * thread; they are marshalled onto the window's dispatcher. Done queues the final close together
 * with a dispatcher shutdown.
 */
using TormeRa.Controls;
using System;
using System.Windows;
using System.Windows.Threading;
using NLog;
using System.ComponentModel;

namespace TormeRa.Pages
{
    public partial class ProgressBarDialogBox : ReaderDialog
    {
        /// <summary>
        /// Stays false until Done, and the Closing handler rejects every close while it is false.
        /// </summary>
        private bool allowClose;

        private NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        public ProgressBarDialogBox(string initialText, int initialProgress=0)
        {
            InitializeComponent();
            log.Debug("ProgressBar ctor");
            this.TextBoxSummary.Text = initialText;
            // The default 0 shows an empty determinate bar; a negative value starts it
            // indeterminate.
            this.UpdateProgress(initialProgress);
        }

        public void UpdateProgress(int progress, string text=null) {
            // A call from another thread uses a synchronous Invoke at Send, the highest priority,
            // so the caller waits until the bar has changed.
            if (!this.Dispatcher.CheckAccess()) {
                this.Dispatcher.Invoke(() => { this.UpdateProgressImpl(progress, text); },
                        DispatcherPriority.Send);
            } else {
                this.UpdateProgressImpl(progress, text);
            }
        }

        private void UpdateProgressImpl(int progress, string text=null) {
            // A negative value switches to indeterminate and leaves Value alone. Other values go
            // into the 0–100 range set in the markup, e.g. 40 fills 40%.
            if (progress < 0) {
                this.OutputProgressBar.IsIndeterminate = true; // show as 'bouncing' indeterminate progress bar
            }
            else {
                this.OutputProgressBar.IsIndeterminate = false;
                this.OutputProgressBar.Value = progress; // update the progress bar
            }
            // Null keeps the current text, so progress can change without touching the message.
            if (text != null) {
                this.TextBoxSummary.Text = text;
            }
        }

        public void SetText(string txt, int? progress=null) {
            // Always goes through the dispatcher at Normal priority. Inside, UpdateProgress is
            // already on the UI thread and calls the implementation directly.
            this.Dispatcher.Invoke(() => {
                if (progress.HasValue) {
                    this.UpdateProgress(progress.Value, txt);
                } else {
                    // No progress, just set the text
                    this.TextBoxSummary.Text = txt;
                }
            }, DispatcherPriority.Normal);
        }


        public void Done() {
            log.Debug("Progressbar Done()");
            // Set before the close is queued, so the Closing handler lets it through.
            allowClose = true;
            // Queued asynchronously, so Done returns at once. The callback requests the dispatcher
            // shutdown and then closes the window.
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                log.Debug("Closing + shutting down dispatcher");
                this.Dispatcher.InvokeShutdown();
                Close();
            }), DispatcherPriority.Normal);

        }

        private void ReaderDialog_Closing(object sender, CancelEventArgs e) {
            // Rejects every close attempt made before Done.
            if (!this.allowClose) {
                e.Cancel = true; // don't let them close it
            } else {
                // Need to let the owner know that Progressbar is closing. Without this, the progressbar would claim to be the mainwindow
                // with a huge empty main window restored behind it, with which it would wait to restore the full mainwindow size.
                if (this.Owner != null) {
                    this.Owner.Activate();
                    this.Owner.Focus();
                }

            }
        }
        private void ReaderDialog_Loaded(object sender, RoutedEventArgs e) {
            // Runs once the window has loaded; together with the Closing handler it keeps the user
            // from dismissing the dialog.
            NativeWindowHelper.SuppressCloseButton(this);
        }
    }
}
