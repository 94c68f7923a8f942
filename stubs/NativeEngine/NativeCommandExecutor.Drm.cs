// STAND-IN for the native reading/DRM engine behind NativeCommandExecutor (not rebuilt here):
// the DRM client and the library. It contacts no server: activation, fulfilment, loan return,
// loan update and pass-hash workflows report the network error the error dictionaries know and
// then end, through the same callbacks. The device holds no activations, files hold no licences
// and the library holds no content records.
using System;
using System.Text;
using TormeRa.DocumentDescription;

namespace TormeRa.Interop
{
    public partial class NativeCommandExecutor
    {
        private const string c_noServerError = "E_NET_PROVIDER_ERROR";

        private const uint c_activateWorkflow = 0x10;
        private const uint c_fulfillWorkflow = 0x20;
        private const uint c_loanReturnWorkflow = 0x80;
        private const uint c_updateLoansWorkflow = 0x100;
        private const uint c_passHashWorkflow = 0x400;

        private class DrmProcess
        {
            public WorkflowsDone WorkflowsDone;
            public ReportWorkflowError ReportWorkflowError;
        }

        private void SetDelegates(IntPtr process, WorkflowsDone workflowsDone, ReportWorkflowError reportWorkflowError)
        {
            DrmProcess drmProcess = Get<DrmProcess>(process);
            drmProcess.WorkflowsDone = workflowsDone;
            drmProcess.ReportWorkflowError = reportWorkflowError;
        }

        private void Fail(IntPtr process, uint workflow)
        {
            DrmProcess drmProcess = Get<DrmProcess>(process);
            drmProcess.ReportWorkflowError?.Invoke(workflow, c_noServerError);
            drmProcess.WorkflowsDone?.Invoke(workflow);
        }

        private static Exception NoLicense()
        {
            return new ArgumentException("The stand-in holds no licences.");
        }

        private static Exception NoActivation()
        {
            return new ArgumentException("The stand-in holds no activations.");
        }

        #region activation

        public IntPtr CreateActivator()
        {
            return Add(new DrmProcess());
        }

        public void SetDelegateForActivator(IntPtr nativeAuthorizer, WorkflowsDone workflowsDone, ReportWorkflowProgress reportWorkflowProgress,
            ReportWorkflowError reportWorkflowError, RequestPassHash requestPassHash, ReportFollowUpURL reportFollowUpUrl)
        {
            SetDelegates(nativeAuthorizer, workflowsDone, reportWorkflowError);
        }

        public void UpdateActivationCache(IntPtr nativeAuthorizer)
        {
        }

        public int GetNumberOfActivations(IntPtr nativeAuthorizer)
        {
            return 0;
        }

        public IntPtr GetActivationAt(IntPtr nativeAuthorizer, int i)
        {
            throw new ArgumentOutOfRangeException(nameof(i), "The stand-in holds no activations.");
        }

        public void GetUserId(IntPtr activation, StringBuilder userIdStrBldr, int capacity)
        {
            throw NoActivation();
        }

        public int GetActivationUsernameSize(IntPtr activation)
        {
            throw NoActivation();
        }

        public void GetActivationUsername(IntPtr activation, StringBuilder usernameStrBldr, int capacity)
        {
            throw NoActivation();
        }

        public int GetActivationAuthoritySize(IntPtr activation)
        {
            throw NoActivation();
        }

        public void GetActivationAuthority(IntPtr activation, StringBuilder authorityStrBldr, int capacity)
        {
            throw NoActivation();
        }

        public void ActivateForAuthority(IntPtr nativeAuthorizer, string authority, string account, string password)
        {
            Fail(nativeAuthorizer, c_activateWorkflow);
        }

        public void ActivateJoinedAccounts(IntPtr nativeAuthorizer)
        {
            Fail(nativeAuthorizer, c_activateWorkflow);
        }

        public void Deactivate(IntPtr nativeAuthorizer)
        {
        }

        #endregion

        #region fulfilment, loans and pass hashes

        public IntPtr CreateFulfiller()
        {
            return Add(new DrmProcess());
        }

        public void SetDelegateForFulfiller(IntPtr nativeFulfiller, WorkflowsDone workflowsDone, ReportWorkflowProgress reportWorkflowProgress,
            ReportWorkflowError reportWorkflowError, RequestPassHash requestPassHash, ReportFollowUpURL reportFollowUpUrl)
        {
            SetDelegates(nativeFulfiller, workflowsDone, reportWorkflowError);
        }

        public void FulfillForUser(IntPtr nativeFulfiller, string userId, byte[] bytes, int length)
        {
            Fail(nativeFulfiller, c_fulfillWorkflow);
        }

        public IntPtr CreateLoanReturner()
        {
            return Add(new DrmProcess());
        }

        public void SetDelegateForLoanReturner(IntPtr loanReturner, WorkflowsDone loanUpdaterWorkflowDone, ReportWorkflowProgress reportWorkflowProgress,
            ReportWorkflowError loanUpdaterWorkflowError, RequestPassHash requestPassHash, ReportFollowUpURL reportFollowUpUrl)
        {
            SetDelegates(loanReturner, loanUpdaterWorkflowDone, loanUpdaterWorkflowError);
        }

        public void ReturnLoan(IntPtr loanReturner, string loanId)
        {
            Fail(loanReturner, c_loanReturnWorkflow);
        }

        public void ReturnLoanForUser(IntPtr loanReturner, string loanId, string userId)
        {
            Fail(loanReturner, c_loanReturnWorkflow);
        }

        public void DisposeLoanReturner(IntPtr loanReturner)
        {
            Remove(loanReturner);
        }

        public IntPtr CreateLoanUpdater()
        {
            return Add(new DrmProcess());
        }

        public void SetDelegateForLoanUpdater(IntPtr loanUpdater, WorkflowsDone loanUpdaterWorkflowDone, ReportWorkflowProgress reportWorkflowProgress,
            ReportWorkflowError loanUpdaterWorkflowError, RequestPassHash requestPassHash, ReportFollowUpURL reportFollowUpUrl)
        {
            SetDelegates(loanUpdater, loanUpdaterWorkflowDone, loanUpdaterWorkflowError);
        }

        public void UpdateLoanTokenUser(IntPtr loanUpdater, string operatorUrl, string resourceId, string userId)
        {
            Fail(loanUpdater, c_updateLoansWorkflow);
        }

        public void DisposeLoanUpdater(IntPtr loanUpdater)
        {
            Remove(loanUpdater);
        }

        public IntPtr CreatePassHashProcessor(string username, string password)
        {
            return Add(new DrmProcess());
        }

        public void SetDelegateForPassHash(IntPtr parser, WorkflowsDone workflowsDone, ReportWorkflowProgress reportWorkflowProgress,
            ReportWorkflowError reportWorkflowError, RequestPassHash requestPassHash, ReportFollowUpURL reportFollowUpUrl)
        {
            SetDelegates(parser, workflowsDone, reportWorkflowError);
        }

        /// <summary>
        /// Returns 0: the pass hash is neither accepted nor left unchanged.
        /// </summary>
        public int AddPassHash(IntPtr parser, string passHash)
        {
            Fail(parser, c_passHashWorkflow);
            return 0;
        }

        public void DisposePassHashProcessor(IntPtr parser)
        {
            Remove(parser);
        }

        #endregion

        #region licences and permissions

        public void UpdateLicenseCache(IntPtr document)
        {
        }

        /// <summary>
        /// A plain file has no licence.
        /// </summary>
        public IntPtr GetLicenseAtIndex(IntPtr document, int index)
        {
            return IntPtr.Zero;
        }

        public int GetLicenseOperatorUrlSize(IntPtr license)
        {
            throw NoLicense();
        }

        public void GetLicenseOperatorUrl(IntPtr license, StringBuilder operatorUrl, int capacity)
        {
            throw NoLicense();
        }

        public int GetLicenseResourceIdSize(IntPtr license)
        {
            throw NoLicense();
        }

        public void GetLicenseResourceId(IntPtr license, StringBuilder builder, int capacity)
        {
            throw NoLicense();
        }

        public int GetLicenseLoanIdSize(IntPtr license)
        {
            throw NoLicense();
        }

        public void GetLicenseLoanId(IntPtr license, StringBuilder builder, int capacity)
        {
            throw NoLicense();
        }

        public int GetPermissionCount(IntPtr license, PermissionType type)
        {
            throw NoLicense();
        }

        public IntPtr GetPermissionAt(IntPtr license, PermissionType type, int index)
        {
            throw NoLicense();
        }

        public long GetPermissionExpiration(IntPtr permission)
        {
            throw NoLicense();
        }

        public int GetPermissionDeviceIdSize(IntPtr permission)
        {
            throw NoLicense();
        }

        public void GetPermissionDeviceId(IntPtr permission, StringBuilder builder, int capacity)
        {
            throw NoLicense();
        }

        public int GetPermissionCurrentCount(IntPtr license, IntPtr permission)
        {
            throw NoLicense();
        }

        public void ConsumePermission(IntPtr license, PermissionType type)
        {
            throw NoLicense();
        }

        #endregion

        #region library

        public IntPtr CreateLibrary()
        {
            return Add(new object());
        }

        /// <summary>
        /// The library loads at once, holding no content records.
        /// </summary>
        public void SetDelegateForLibrary(IntPtr library, LibraryLoaded libraryLoaded, ContentRecordAdded contentRecordAdded,
            ContentRecordChanged contentRecordChanged, ContentRecordRemoved contentRecordRemoved, ThumbnailChanged thumbnailChanged)
        {
            libraryLoaded(library);
        }

        public void GetContentUrl(IntPtr contentRecord, StringBuilder uri, int capacity)
        {
            throw new ArgumentException("The library holds no content records.");
        }

        #endregion
    }
}
