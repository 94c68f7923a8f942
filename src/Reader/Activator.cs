/*
 * Tracks the accounts held by a native activator and runs activation through it. ActivationInfo
 * copies one native activation's user ID, username and authority into strings. Activator creates
 * the native activator, registers its callbacks, and keeps a list of ActivationInfo with the
 * primary account first, mirroring the primary ID in persistent settings. Starting an activation
 * stores a completion handler and clears the current error. ReportWorkflowError then records any
 * error, and WorkflowsDone later runs either the failure handler or, after refreshing the list,
 * the success handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using TormeRa.Interop;
using TormeRa.Pages;
using NLog;
using TormeRa.Settings;

namespace TormeRa.Reader
{
    /// <summary>
    /// A snapshot read once in the constructor; later changes on the native side do not reach it.
    /// </summary>
    public class ActivationInfo
    {
        readonly string m_userId;
        readonly string m_username;
        readonly string m_authority;

        public string UserId { get { return m_userId; } }
        public string Username { get { return m_username; } }
        public string Authority { get { return m_authority; } }

        /// <summary>
        /// Username and authority each take two native calls: a size query sets the buffer
        /// capacity, then the value is copied with that capacity as the limit. A reported size of
        /// 10 gives a capacity of 12. The user ID uses a fixed 1024-character buffer instead.
        /// </summary>
        public ActivationInfo(nint activation)
        {
            var userIdStrBldr = new StringBuilder(1024); // ADE manual recommend max 1024 byte key length
            NativeCommandExecutor.Instance.GetUserId(activation, userIdStrBldr, userIdStrBldr.Capacity);
            m_userId = userIdStrBldr.ToString();

            var usernameStrBldr = new StringBuilder(NativeCommandExecutor.Instance.GetActivationUsernameSize(activation) + 2);
            NativeCommandExecutor.Instance.GetActivationUsername(activation, usernameStrBldr, usernameStrBldr.Capacity);
            m_username = usernameStrBldr.ToString();

            var authorityStrBldr = new StringBuilder(NativeCommandExecutor.Instance.GetActivationAuthoritySize(activation) + 2);
            NativeCommandExecutor.Instance.GetActivationAuthority(activation, authorityStrBldr, authorityStrBldr.Capacity);
            m_authority = authorityStrBldr.ToString();
        }
    }
    /// <summary>
    /// Temorary Class to authorize and track authorization
    /// </summary>
    public class Activator
    {
        /// <summary>
        /// WorkflowsDone treats only this workflow value as a finished activation; any other value
        /// skips the success path.
        /// </summary>
        private const uint c_activateWorkflow = 16;

        NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Must be assigned before a joined-account activation succeeds, because the success
        /// handler calls Fulfill on it.
        /// </summary>
        public Fulfiller Fulfiller { private get; set; }
        /// <summary>
        /// Deactivate and ActivateForAuthority call into this view model, so it must be assigned
        /// before either is used.
        /// </summary>
        public TormeRa.ViewModels.LibraryViewModel LibraryViewModel { private get; set; }

        readonly ActivationCompletionHandler m_joinedAccountActivationHandler;

        // Callback function and callback delegates from RMSDK
        readonly NativeCommandExecutor.WorkflowsDone m_workflowsDone;
        readonly NativeCommandExecutor.ReportWorkflowProgress m_reportWorkflowProgress;
        readonly NativeCommandExecutor.ReportWorkflowError m_reportWorkflowError;
        readonly NativeCommandExecutor.RequestPassHash m_requestPassHash;
        readonly NativeCommandExecutor.ReportFollowUpURL m_reportFollowUpUrl;

        // RMSDK activators
        readonly nint m_nativeAuthorizer;
        readonly ActivationErrorDictionary m_errorDictionary;

        /// <summary>
        /// Holds the primary account at index 0 when it is present; the rest keep the order the
        /// native side reports.
        /// </summary>
        List<ActivationInfo> m_activationInfos;
        RmsdkErrorInformation<ActivationError> m_currentError;

        /// <summary>
        /// The handler for the activation in progress; WorkflowsDone dispatches to it and
        /// Deactivate clears it.
        /// </summary>
        private ActivationCompletionHandler m_currentActivationCompletionHandler;

        public Activator()
        {
            log.Debug("Activator ctor");
            m_activationInfos = new List<ActivationInfo>();

            m_errorDictionary = new ActivationErrorDictionary();
            m_currentError = null;
            m_currentActivationCompletionHandler = null;

            m_joinedAccountActivationHandler = new ActivationCompletionHandler(HandleSuccessfulJoinedAccountActivation, HandleFailedJoinedAccountActivation);

            // Native code holds pointers to these delegates. Keeping them in fields keeps them
            // reachable for the activator's lifetime, while delegates created inline at
            // registration could be garbage collected.
            m_workflowsDone = WorkflowsDone;
            m_reportWorkflowProgress = ReportWorkflowProgress;
            m_reportWorkflowError = ReportWorkflowError;
            m_requestPassHash = RequestPassHash;
            m_reportFollowUpUrl = ReportFollowUpURL;

            m_nativeAuthorizer = NativeCommandExecutor.Instance.CreateActivator();
            NativeCommandExecutor.Instance.SetDelegateForActivator(m_nativeAuthorizer, m_workflowsDone, m_reportWorkflowProgress,
                                                        m_reportWorkflowError, m_requestPassHash, m_reportFollowUpUrl);
            RefreshUserIDList();
        }

        /// <summary>
        /// Rebuilds the list from scratch after the native cache is refreshed. With native
        /// activations A, B and C and a stored primary ID equal to B's, the list becomes B, A, C.
        /// With no stored primary, the first entry's ID is saved as primary. If the stored ID
        /// matches none, the setting stays unchanged and native order is kept.
        /// </summary>
        private void RefreshUserIDList()
        {
            log.Info("RefreshUserIDList()");
            m_activationInfos.Clear();
            NativeCommandExecutor.Instance.UpdateActivationCache(m_nativeAuthorizer);
            var numberOfActivations = NativeCommandExecutor.Instance.GetNumberOfActivations(m_nativeAuthorizer);
            if (numberOfActivations <= 0)
            {
                log.Debug(" - no activations, return");
                return;
            }
            ActivationInfo primaryUserIdActivationInfo = null;
            for (int i = 0; i < numberOfActivations; ++i)
            {
                ActivationInfo activationInfo = null;
                try
                {
                    activationInfo = new ActivationInfo(NativeCommandExecutor.Instance.GetActivationAt(m_nativeAuthorizer, i));
                    log.Debug("  Activation: {0} (userid:{1})", activationInfo.Username, activationInfo.UserId);
                }
                catch (System.Exception ex)
                {
                    // An unreadable activation is skipped, so the list can hold fewer entries than
                    // the native count.
                    log.Error(ex, "Exception while trying to retrieve information about an activation.");
                    continue;
                }
                if (activationInfo.UserId == Settings.PersistentSettings.Instance.PrimaryUserId)
                {
                    log.Debug("  - is primary user / activation");
                    primaryUserIdActivationInfo = activationInfo;
                }
                else
                {
                    m_activationInfos.Add(activationInfo);
                }
            }
            if (primaryUserIdActivationInfo != null)
            {
                m_activationInfos.Insert(0, primaryUserIdActivationInfo);
            }
            if (string.IsNullOrEmpty(Settings.PersistentSettings.Instance.PrimaryUserId) && m_activationInfos.Count > 0)
            {
                Settings.PersistentSettings.Instance.PrimaryUserId = m_activationInfos[0].UserId;
            }
        }

        /// <summary>
        /// Clearing the handler first means a failure reported later reaches no handler. Emptying
        /// the stored primary ID lets the next refresh choose the first activation as primary.
        /// </summary>
        public void Deactivate()
        {
            log.Info("Deactivating authorizer / clearing activation info");
            m_currentActivationCompletionHandler = null;
            NativeCommandExecutor.Instance.Deactivate(m_nativeAuthorizer);
            m_activationInfos.Clear();
            Settings.PersistentSettings.Instance.PrimaryUserId = string.Empty;

            // clear saved auto-login credentials
            Settings.PersistentSettings.Instance.LanvovexUserId = null;
            Settings.PersistentSettings.Instance.LanvovexPassword = null;
            LibraryViewModel.UpdateAuthorizationIndicators();
            LibraryViewModel.ClearCloudBooks();
        }

        public bool IsActivated()
        {
            return m_activationInfos.Count > 0;
        }

        public string GetUserID(int index)
        {
            // Index 0 is the primary account; an index outside the list throws from the list
            // indexer.
            return m_activationInfos[index].UserId;
        }

        public int GetNumUserIDs()
        {
            return m_activationInfos.Count;
        }

        public string GetFirstUsername()
        {
            if (m_activationInfos.Count <= 0)
                return string.Empty;
            return m_activationInfos[0].Username;
        }

        public ActivationInfo[] GetActivationInfos()
        {
            // Callers get a new array, so they cannot reorder the internal list, though the
            // entries are shared.
            return m_activationInfos.ToArray();
        }

        /// <summary>
        /// With list A, B, C and C's ID, the list becomes C, A, B and C's ID is saved as primary.
        /// An unknown ID throws ArgumentException and leaves the list unchanged.
        /// </summary>
        public void ChangePrimaryAccount(string userId)
        {
            log.Info("ChangePrimaryAccount - to user '" + userId + "'");
            if (!m_activationInfos.Any(a => a.UserId == userId))
            {
                log.Error("User with ID {0} cannot be found.", userId);
                throw new ArgumentException("The given User ID cannot be found.");
            }
            var itemToMove = m_activationInfos.FindIndex(a => a.UserId == userId);
            var primaryAccount = m_activationInfos[itemToMove];
            m_activationInfos.RemoveAt(itemToMove);
            m_activationInfos.Insert(0, primaryAccount);
            Settings.PersistentSettings.Instance.PrimaryUserId = primaryAccount.UserId;
            log.Debug("  PrimaryUserId set to {0} (userid:{1})", primaryAccount.Username, primaryAccount.UserId);
        }

        /// <summary>
        /// Only starts the native work. The outcome arrives later through WorkflowsDone: Fulfill on
        /// success, or an activation error message on failure.
        /// </summary>
        public void ActivateJoinedAccountsAndFulfill()
        {
            log.Info("ActivateJoinedAccountsAndFulfill()");
            m_currentActivationCompletionHandler = m_joinedAccountActivationHandler;
            m_currentError = null;
            NativeCommandExecutor.Instance.ActivateJoinedAccounts(m_nativeAuthorizer);
        }

        /// <summary>
        /// Resetting the current error keeps an error from an earlier run from being reported to
        /// this handler.
        /// </summary>
        public void ActivateForAuthority(string authority, string account, string password, ActivationCompletionHandler activationHandler)
        {
            log.Info("ActivateForAuthority: authority:{0} account:{1}", authority, account);
            m_currentActivationCompletionHandler = activationHandler;
            m_currentError = null;
            NativeCommandExecutor.Instance.ActivateForAuthority(m_nativeAuthorizer, authority, account, password);
            LibraryViewModel.UpdateAuthorizationIndicators();
        }

        void HandleSuccessfulJoinedAccountActivation()
        {
            log.Debug("HandleSuccessfulJoinedAccountActivation - call Fulfiller.Fulfill()");
            Fulfiller.Fulfill();
        }

        void HandleFailedJoinedAccountActivation(RmsdkErrorInformation<ActivationError> error)
        {
            log.Warn("HandleFailedJoinedAccountActivation: Error: {0}: {1}", error.Error, error.Message);
            // The localized mask receives the native error message as its only format argument.
            string message = String.Format(App.GetString("ActivationForFulfillmentErrorMask"), error.Message);
            ErrorHandler.Instance.ShowActivationErrorMessage(message, error.Error, true);
        }

        #region Callbacks
        // WME_WORKFLOWS_DONE() API from IDL is a DWORD; 0 = DW_NONE; all workflows return a status so DW_ALL irrelevant here
        //  and current debugging implies the only workflows passed to the callback are DW_ACTIVATE or DW_DEACTIVATE
        private void WorkflowsDone(uint workflows)
        {
            log.Info("RMS event-> WorkflowsDone handler");
            // A recorded error takes precedence over the workflow value, and the failure handler
            // runs once before the error is marked handled. Later calls then do nothing until a
            // new activation resets the error, because neither branch matches a handled error.
            if (m_currentError != null && !m_currentError.WasHandled)
            {
                m_currentActivationCompletionHandler?.FailureHandler.Invoke(m_currentError);
                m_currentError.SetErrorAsHandled();
            }
            else if (m_currentError == null && workflows == c_activateWorkflow)
            {
                log.Debug("Workflow done is DW_ACTIVATE and no current errors, so refresh user list and fire activation success handler");
                // The refresh comes first so the success handler sees the newly added account in
                // the list.
                RefreshUserIDList();
                m_currentActivationCompletionHandler.SuccessHandler.Invoke();
            }
        }

        private void ReportWorkflowProgress(uint workflow, [MarshalAs(UnmanagedType.LPWStr)] string title, double progress)
        {
            // Not being used
        }

        private void ReportWorkflowError(uint workflow, [MarshalAs(UnmanagedType.LPWStr)] string errorCode)
        {
            log.Info("RMS event -> ReportWorkflowError handler - set current error to code " + errorCode);
            // Only records the error, and the failure handler runs when WorkflowsDone arrives. A
            // second error in the same run replaces the first.
            m_currentError = m_errorDictionary.GetErrorInformation(errorCode);
        }

        private void RequestPassHash()
        {
            // Not being used
        }

        private void ReportFollowUpURL([MarshalAs(UnmanagedType.LPWStr)] string url)
        {
            // Not being used
        }
        #endregion
    }
}
