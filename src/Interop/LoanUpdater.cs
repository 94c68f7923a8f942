using TormeRa.DocumentDescription;
using TormeRa.Pages;

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace TormeRa.Interop
{
    /// <summary>
    /// This class takes care of updating loans, for example after refetching the
    /// relevant account. Usage: Construct it, and then use it to update 
    /// a loan, e.g. after having deauthorized an acount, and authorized it again.
    /// Finally dispose of it to release the unmanaged memory Rmsdk gave it.
    /// 
    /// This class contains an &quot;any account&quot; mechanism, and may not
    /// fit a modern scenario where the user often expects to be able to
    /// return loans checked out with accounts that don't exist any longer.
    /// 
    /// A different implementation may be preferable. Whether it is needed or
    /// not depends on what our requirements are w.r.t. automated loan return / reauthorization.
    /// </summary>
    public class LoanUpdater : IDisposable
    {
        #region Fields

        /// <summary>
        /// Encapsulates the method to be called when a workflow completes.
        /// The native code will call this method after the <see cref="TryNextAccount"/>
        /// method is called a final time and a loan update attempt is successful.
        /// Because it's here, it's <i>not</i> getting garbage collected but a reference is kept
        /// as long as LoanUpdater is kept alive.
        /// </summary>
        //We must keep a reference to this method so that it isn't
        //garbage collected.
        private readonly NativeCommandExecutor.WorkflowsDone m_loanUpdaterWorkflowDone;

        /// <summary>
        /// Encapsulates the method to be called when a workflow reports an error.
        /// The native code will call this method after the <see cref="TryNextAccount"/>
        /// method is called a final time and a loan update attempt fails.  Because it's here,
        /// it's <i>not</i> getting garbage collected but a reference is kept as long as
        /// LoanUpdater is kept alive.
        /// </summary>
        /// <remarks>
        /// While the workflows can be used in a manner such that <see cref="TryNextAccount"/>
        /// may be called when results or errors are reported, the above is the simplest
        /// way to use it.
        /// </remarks>
        // see comment for m_loanUpdaterWorkflowDone
        private readonly NativeCommandExecutor.ReportWorkflowError m_loanUpdaterWorkflowError;

        /// <summary>
        /// The list of Adept accounts that we should potentially try
        /// to update the loan with. This list is iterated through until
        /// either all accounts are exhausted or a loan update succeeds.
        /// </summary>
        /// <remarks>
        /// It's preliminary to have all acounts in this list, not now but
        /// eventually it probably makes sense to have a specific set of
        /// accounts per book.
        /// </remarks>
        private readonly string[] m_accounts;

        /// <summary>
        /// A pointer (to unmanaged memory) that allows us to dispose the
        /// updater. It's obtained from the native code and must be freed.
        /// </summary>
        private readonly IntPtr m_loanUpdater;

        /// <summary>
        /// The URL of the &quot;operator&quot; of the loan, contained
        /// by the license of the document.
        /// </summary>
        private readonly string m_operatorUrl;

        /// <summary>
        /// The &quot;resource ID&quot; or URI of the loan, contained
        /// by the license of the document.
        /// </summary>
        private readonly string m_resourceId;

        /// <summary>
        /// The index of the user account currently being tried for
        /// updating the loan.  This updates as we go through the list of
        /// accounts until it has properly updated or exhausted all of
        /// the accounts to the index of the last account.
        /// </summary>
        private int m_currentAccountIndex;
        #endregion
        
        /// <summary>
        /// Tells whether there are more accounts to try while retrying
        /// the loan update operation. Used by the LoanUpdater class
        /// internally, and can be used by its external callers too.
        /// </summary>
        public bool AnyMoreAccountsToTry
        {
            get
            {
                return m_currentAccountIndex < m_accounts.Length;
            }
        }

        /// <summary>
        /// The constructor for the loan updater, which needs a native
        /// pointer to a document for which we want to update the loan.
        /// </summary>
        /// <param name="doc">pointer to a document object used to update the loan</param>
        public LoanUpdater(IntPtr doc)
        {
            m_loanUpdaterWorkflowDone = LoanUpdaterWorkflowDone;
            m_loanUpdaterWorkflowError = LoanUpdaterWorkflowError;

            var activator = App.Instance.Activator;
            // NOTE this is a dupe of code in LoanReturner, so they might go out of sync
            var accountsList = new List<string>(activator.GetNumUserIDs());
            for (int account = 0; account < activator.GetNumUserIDs(); ++account)
            {
                accountsList.Add(activator.GetUserID(account));
            }
            
            m_accounts = accountsList.ToArray();
            m_currentAccountIndex = 0;


            m_loanUpdater = NativeCommandExecutor.Instance.CreateLoanUpdater();
            NativeCommandExecutor.Instance.SetDelegateForLoanUpdater(m_loanUpdater,
                m_loanUpdaterWorkflowDone, EmptyDrmProcessorClient.Instance.ReportWorkflowProgress,
                m_loanUpdaterWorkflowError, EmptyDrmProcessorClient.Instance.RequestPassHash,
                EmptyDrmProcessorClient.Instance.ReportFollowUpUrl);

            var license = PermissionSet.GetDocumentLicense(doc);
            if (license == IntPtr.Zero)
            {
                throw new NotSupportedException("It's not possible that a loaned book doesn't have any licenses... In any case, we don't support that case.");
            }

            var partSizeBuffer = NativeCommandExecutor.Instance.GetLicenseOperatorUrlSize(license);
            var operatorUrl = new StringBuilder(partSizeBuffer + 2);
            NativeCommandExecutor.Instance.GetLicenseOperatorUrl(license, operatorUrl, operatorUrl.Capacity);
            m_operatorUrl = operatorUrl.ToString();

            partSizeBuffer = NativeCommandExecutor.Instance.GetLicenseResourceIdSize(license);
            var resourceId = new StringBuilder(partSizeBuffer + 2);
            NativeCommandExecutor.Instance.GetLicenseResourceId(license, resourceId, resourceId.Capacity);
            m_resourceId = resourceId.ToString();
        }

        /// <summary>
        /// This function causes the loan update operation to be retried, using the
        /// next Adept account in the list of accounts held by the C# class.
        /// This function should not be called if there are no accounts remaining to
        /// be tested.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">Thrown if there are no accounts remaining to be tested during the loan update operation</exception>
        public void TryNextAccount()
        {
            if (!AnyMoreAccountsToTry)
            {
                throw new InvalidOperationException("You should not call TryNextAccount() after all accounts have been exhausted.");
            }
            
            NativeCommandExecutor.Instance.UpdateLoanTokenUser(m_loanUpdater, m_operatorUrl, m_resourceId, m_accounts[m_currentAccountIndex]);
            ++m_currentAccountIndex;
        }

        /// <summary>
        /// This function will be called when a workflow exits.
        /// </summary>
        /// <param name="workflows">identifier of workflow making report</param>
        private void LoanUpdaterWorkflowDone(uint workflows)
        {

        }

        /// <summary>
        /// This function will be called when a workflow exits.
        /// </summary>
        /// <param name="workflow">identifier of workflow making report</param>
        /// <param name="errorCode">Error message and maybe other stuff related to the error</param>
        private void LoanUpdaterWorkflowError(uint workflow, [MarshalAs(UnmanagedType.LPWStr)] string errorCode)
        {         

        }

        /// <summary>
        /// Disposes the native loan updater.
        /// <seealso cref="System.IDisposable"/>
        /// </summary>
        public void Dispose()
        {
            NativeCommandExecutor.Instance.DisposeLoanUpdater(m_loanUpdater);
        }
    }
}
