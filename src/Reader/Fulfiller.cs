/*
 * Drives the native fulfillment of a protected book for the activated user IDs and reacts to the
 * native callbacks that report progress, errors and completion. FulfillFile reads the file and
 * calls the private Fulfill, which passes the bytes and the current user ID to the native object.
 * The callbacks then record errors and update the progress bar, and WorkflowsDone either finishes
 * the run, shows an error or starts another attempt. When the license belongs to another user,
 * TryNextUserID walks the remaining activated IDs and then the joined accounts, skipping IDs
 * already tried. The per-fulfillment fields carry this state across attempts and are reset once a
 * run ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TormeRa.Interop;
using System.Runtime.InteropServices;
using System.IO;
using System.Windows;
using TormeRa.Pages;
using System.Windows.Threading;
using TormeRa.Controls;
using TormeRa.Infractructure;
using TormeRa.ViewModels;
using System.Diagnostics;
using TormeRa.Lanvovex;

namespace TormeRa.Reader
{
    /// <summary>
    /// Wrapper to the native fulfillment object.
    /// </summary>
    public class Fulfiller
    {
        private NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Workflow mask that WorkflowsDone treats as the end of the whole run; any other mask
        /// without an error leaves the run's state untouched.
        /// </summary>
        private const int c_notifyWorkflow = 0x00001000;
        
        /// <summary>
        /// The callbacks are held in fields so they stay reachable while the native side holds
        /// them; a delegate passed to native code with no managed reference left can be reclaimed
        /// by the garbage collector.
        /// </summary>
        private readonly NativeCommandExecutor.WorkflowsDone m_workflowsDone;
        private readonly NativeCommandExecutor.ReportWorkflowProgress m_reportWorkflowProgress;
        private readonly NativeCommandExecutor.ReportWorkflowError m_reportWorkflowError;
        private readonly NativeCommandExecutor.RequestPassHash m_requestPassHash;
        private readonly NativeCommandExecutor.ReportFollowUpURL m_reportFollowUpUrl;
        private readonly IntPtr m_nativeFulfiller;

        private readonly Activator m_activator;
        private readonly FulfillmentErrorDictionary m_errorDictionary;

        private ProgressBarDialogBox m_progressBar;

        #region per-fulfillment variables
        /// <summary>
        /// Index into the activator's user IDs for the current attempt; it restarts at 0 when the
        /// run switches to joined accounts.
        /// </summary>
        int m_currentUserIDIndex = 0; // AKA 'retry count'
        byte[] m_currentBytes = null;
        bool m_usingJoinedAccounts = false;
        /// <summary>
        /// IDs already used in this run, so the joined-accounts pass does not try them again.
        /// </summary>
        HashSet<string> m_alreadyTriedUserIDs = new HashSet<string>();
        RmsdkErrorInformation<FulfillmentError> m_currentError = null;
        /// <summary>
        /// Set only by WorkflowsDone on a clean finish. Fulfill returns it right after the native
        /// call, so it reports success only when the completion callback has run before that call
        /// returns.
        /// </summary>
        bool m_fulfillmentSucceeded = false;
        #endregion

        public Fulfiller(Activator activator)
        {
            this.m_activator = activator;

            activator.Fulfiller = this;

            m_errorDictionary = new FulfillmentErrorDictionary();

            m_workflowsDone = WorkflowsDone;
            m_reportWorkflowProgress = ReportWorkflowProgress;
            m_reportWorkflowError = ReportWorkflowError;
            m_requestPassHash = RequestPassHash;
            m_reportFollowUpUrl = ReportFollowUpURL;
            // One native fulfiller is created per instance and reused for every run and retry.
            m_nativeFulfiller = NativeCommandExecutor.Instance.CreateFulfiller();
            NativeCommandExecutor.Instance.SetDelegateForFulfiller(m_nativeFulfiller, m_workflowsDone, m_reportWorkflowProgress, m_reportWorkflowError, m_requestPassHash, m_reportFollowUpUrl);
        }

        ~Fulfiller()
        {
            log.Debug("Fulfiller destructing");
        }

        /// <summary>
        /// Fulfills the given content for the current user ID; the content is kept so that fulfillment can be retried
        /// (e.g. with another user ID when LicenseAlreadyFulfilledByAnotherUser is encountered).
        /// </summary>
        private bool Fulfill(byte[] bytes)
        {
            log.Info("Fulfill() byte array");

            // Cleared before the native call so a success or an error from an earlier run or
            // attempt cannot be reported for this one.
            m_fulfillmentSucceeded = false;
            m_currentError = null;
            // The bytes are stored before the native call because a callback may retry through
            // Fulfill() or TryNextUserID with the same content.
            m_currentBytes = bytes;
            NativeCommandExecutor.Instance.FulfillForUser(m_nativeFulfiller, m_activator.GetUserID(m_currentUserIDIndex), bytes, bytes.Length);

            return m_fulfillmentSucceeded;
        }

        /// <summary>
        /// Performs fulfillment on a file.
        /// </summary>
        /// <param name="filename">EPUB to fulfill (may fail if there's no license included)</param>
        /// <returns>Success indicator</returns>
        public bool FulfillFile(string filename, AcquisitionMethodType acquisitionMethodType, ProgressBarDialogBox pbar)
        {
            log.Info("FulfillFile() - filename:{0} acquisitionMethodType:{1} pbar:{2}", filename, acquisitionMethodType, (pbar==null)?"null":"ref");

            m_progressBar = pbar;
            if(m_progressBar != null)
            {
               m_progressBar.SetText(App.GetString("ProgressBarStatusFulfilling"), -1);
            }
            // Read errors, such as a missing file, propagate to the caller.
            byte[] bytes = File.ReadAllBytes(filename);
            // The acquisition type is set on the library for the length of the call, so a book
            // that the library adds from its callbacks during fulfillment is tagged with it. It is
            // cleared right after, so later additions fall back to the library's default.
            App.Instance.Library.SetAcquisitionMethodType(acquisitionMethodType);
            bool toReturn = Fulfill(bytes);
            App.Instance.Library.ResetAcquisitionMethodType();

            return toReturn;
        }

        public LanvovexBook CurrentFulfillmentLanvovexBook
        {
            get
            {
                return m_currentFulfillmentLanvovexBook;
            }
            set
            {
                m_currentFulfillmentLanvovexBook = value;
            }
        }

        LanvovexBook m_currentFulfillmentLanvovexBook;

        /// <summary>
        /// Performs fulfillment using last fulfillment content ('m_currentBytes' that is initialized in the Fulfill method).
        /// Do not use this for files, since you won't be able to show the progress bar.
        /// </summary>
        public bool Fulfill()
        {
            if(m_currentBytes == null)
            {
                throw new InvalidOperationException("Fulfiller.Fulfill() should not be called when Fulfill(byte[] bytes) wasn't called before.");
            }
            return Fulfill(m_currentBytes);
        }

        /// <summary>
        /// Marks the current user ID as tried and starts fulfillment with the next user ID; when the activated user IDs are used up,
        /// switches to the joined accounts. Returns true if another attempt was started.
        /// </summary>
        private bool TryNextUserID()
        {
            // Recording the ID before advancing keeps it from being tried again in the
            // joined-accounts pass.
            m_alreadyTriedUserIDs.Add(m_activator.GetUserID(m_currentUserIDIndex));
            if (!m_usingJoinedAccounts)
            {
                // Example: with 3 activated IDs, attempts at indices 0 and 1 move on to the next
                // ID. At index 2 the run switches to joined accounts and restarts at index 0.
                if (m_currentUserIDIndex < m_activator.GetNumUserIDs() - 1)
                {
                    m_currentUserIDIndex++;
                    Fulfill();
                }
                else
                {
                    m_usingJoinedAccounts = true;
                    m_currentUserIDIndex = 0;
                    // Returns true right after asking the activator to activate joined accounts
                    // and fulfill, without a result from that step.
                    m_activator.ActivateJoinedAccountsAndFulfill();
                }

                return true;
            }

            // In the joined-accounts pass the index resumes where the last attempt stopped and
            // skips tried IDs. Example: with IDs A, B, C where A and C were already tried, only B
            // gets an attempt; on the next call B is skipped too and false is returned.
            for (;m_currentUserIDIndex < m_activator.GetNumUserIDs();m_currentUserIDIndex++)
            {
                if (m_alreadyTriedUserIDs.Contains(m_activator.GetUserID(m_currentUserIDIndex)))
                {
                    continue;
                }
                Fulfill();
                return true;
            }
            return false;
        }

        private void DisplayErrorMessage(RmsdkErrorInformation<FulfillmentError> errorInfo)
        {
            // Closes the progress bar with failure set, which also clears the app's current book.
            // Invoke then runs the message on the UI thread and waits for it, so this path works
            // when a native callback arrives on another thread.
            KillProgressBar(failedFulfill:true);

            Application.Current.Dispatcher.Invoke(
                () =>
                {
                    string message = string.Format(App.GetString("FulfillmentErrorMask"), errorInfo.Message);
                    ErrorHandler.Instance.ShowFulfillmentErrorMessage(message, errorInfo.Error);
                }, DispatcherPriority.Normal);
        }

        private void WorkflowsDone(UInt32 workflows)
        {
            log.Info("RMS event -> WorkflowsDone for Fulfiller");

            bool performReset = true;

            // An error recorded by ReportWorkflowError takes priority over the workflow mask.
            if (m_currentError != null)
            {
                log.Debug("Current error set: {0}: {1}", m_currentError.Error, m_currentError.Message);
                switch (m_currentError.Error)
                {
                    case FulfillmentError.NotActivated:
                        log.Error("Fulfillment failed because device was not activated - the code should have never allowed fulfillment to happen before activation.");
                        DisplayErrorMessage(m_currentError);
                        break;
                    case FulfillmentError.LicenseAlreadyFulfilledByAnotherUser:
                        log.Debug("  TryNextUserId() to workaround...");
                        if (TryNextUserID() == true)
                        {
                            log.Debug("  Success, performReset=false");
                            // The run's state is kept while a retry is in progress, so the next
                            // attempt knows which IDs were tried.
                            performReset = false;
                        }
                        else
                        {
                            log.Warn("  Failure - displaying error message");
                            DisplayErrorMessage(m_currentError);
                        }
                        break;
                    default:
                        log.Warn("Displaying error message");
                        DisplayErrorMessage(m_currentError);
                        break;
                }
            }
            else if (workflows == c_notifyWorkflow) // End of our 'workflow'
            {
              log.Debug("This is the end of the last workflow (c_notifyWorkflow:{0}) - close progress bar and display successful fulfillment message",c_notifyWorkflow);

              // Kill the progress bar
              Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
              {
                KillProgressBar(failedFulfill:false);

                App.DisplaySimpleMessage("SuccessfulFultillmentTitle", "SuccessfulFulfillmentMessage");
              }));
            } else {
                performReset = false;
            }

            // Reached after an error that was reported without a retry, or after the final
            // workflow.
            if (performReset)
            {
                log.Debug("  Performing reset...");
                // Perform a reset for the next run:
                m_currentUserIDIndex = 0;
                m_currentBytes = null;
                m_usingJoinedAccounts = false;
                m_alreadyTriedUserIDs.Clear();

                if (m_currentError == null)
                {
                    log.Info("  Fulfillment succeeded.");
                    // Fulfill reads this flag when the native call returns.
                    m_fulfillmentSucceeded = true;
                }
                else
                {
                    log.Debug("  Fulfillment did not succeed. Clearing current error (already reported)");
                    // Clearing the error lets the next run start without a stale failure.
                    m_currentError = null;
                }
            }
        }

        /// <summary>
        /// Also resets the progress throttling state so the first update of the next run is shown.
        /// On failure it clears the current book on the app's fulfiller.
        /// </summary>
        private void KillProgressBar(bool failedFulfill = false)
        {
            if(m_progressBar != null)
            {
                log.Debug("Closing + de'refing ProgressBar");
                m_progressBar.Done();
                m_progressBar = null;
            }
            log.Debug("Resetting progress vars");
            lastProgress = -1;
            lastTitle = null;
            lastReportedProgressEvent = default(DateTime);

            if(failedFulfill == true)
            {
                App.Instance.Fulfiller.CurrentFulfillmentLanvovexBook = null;
            }
        }

        double lastProgress = -1;
        DateTime lastReportedProgressEvent = default(DateTime);
        string lastTitle;

        private void ReportWorkflowProgress(UInt32 workflow, [MarshalAs(UnmanagedType.LPWStr)] string title, double progress)
        {
            if(m_progressBar == null)
            {
                return;
            }

            // Updates are dropped when less than 100 ms have passed since the last one or the
            // value changed by less than 0.01. For example, 0.42 after 0.415 is skipped even after
            // a long pause.
            if((DateTime.UtcNow - lastReportedProgressEvent).TotalMilliseconds < 100 ||
                Math.Abs(progress - lastProgress) < 0.01
            )
            {
                return;
            }
            lastReportedProgressEvent = DateTime.UtcNow;

            lastProgress = progress;
            // A null title is passed to the progress bar when the reported title is the same as
            // the last one.
            displayTitle = null;

            if(title != lastTitle)
            {
                displayTitle = translateTitle(title);
                lastTitle = title;
            }

            log.Debug("RMS event -> ReportWorkflowProgress: workflow:{0}, title:{1}, progress:{2:0.0#}", workflow, title, progress);

            // Progress arrives as a fraction and is truncated to a percentage, so 0.379 becomes
            // 37.
            m_progressBar.UpdateProgress((int)(progress * 100), displayTitle);
        }

        string displayTitle;
        /// <summary>
        /// Known workflow titles map to app strings; any other title is shown as reported, in
        /// single quotes.
        /// </summary>
        private string translateTitle(string rptTitle)
        {
            switch(rptTitle)
            {
                case "DWS_DOWNLOAD":
                    return App.GetString("ProgressBarStatusDownloading");
                case "DWS_WRITE_WITH_LICENSE":
                    return App.GetString("ProgressBarStatusWriteWithLicense");
                default:
                    return "'" + rptTitle + "'";
            }
        }

        /// <summary>
        /// Only records the error; WorkflowsDone later decides whether to retry or report it. A
        /// later error in the same run replaces an earlier one.
        /// </summary>
        private void ReportWorkflowError(UInt32 workflow, [MarshalAs(UnmanagedType.LPWStr)] string errorCode)
        {
            log.Warn("RMS event -> ReportWorkflowError - code: " + errorCode);
            
            m_currentError = m_errorDictionary.GetErrorInformation(errorCode);
            return;
        }

        private void RequestPassHash()
        {
        }

        private void ReportFollowUpURL([MarshalAs(UnmanagedType.LPWStr)] string url)
        {
            log.Debug("RMS event -> ReportFollowUpURL with url:{0} - no-op", url);
        }
    }
}
