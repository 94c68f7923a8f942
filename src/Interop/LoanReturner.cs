using System;
using System.Runtime.InteropServices;

namespace TormeRa.Interop
{
    /// <summary>
    /// This class takes care of returning loans. Usage: Construct it,
    /// and then use it to return a loan, and finally dispose it to release
    /// unmanaged memory Rmsdk gave it.
    /// 
    /// It's basically a wrapper for Rmsdk functions that return loans if accounts
    /// they are linked with (through a book) are currently authorized. The way
    /// this class presently does it involves an &quot;any account&quot; mechanism,
    /// which doesn't really reflect a modern scenario where the user often
    /// expects to be able to return loans checked out with accounts that don't
    /// physically exist any longer.
    /// 
    /// A different implementation may be preferable but whether it is needed or
    /// not depends on what our requirements are w.r.t. loan return and
    /// account deauthorization.
    /// </summary>
    public class LoanReturner : IDisposable
    {
        /// <summary>
        /// Mask for the notification workflows. Can be used to see if
        /// a modification of accounts has caused this device to have
        /// been added to on other OSes.
        /// Also used to decide that loan return might have worked.
        /// </summary>
        private const uint c_loanReturnWorkflow = 128u;

        /// <summary>
        /// Mask for the notification workflow. Can be used to see whether
        /// user settings were synchronised for this Adobe-account-device
        /// combination.
        /// Also used to decide that loan return might have worked.
        /// </summary>
        private const uint c_notifyWorkflow = 4096u;

        /// <summary>
        /// Callback from RMSDK called to report completed workflows
        /// </summary>
        private readonly NativeCommandExecutor.WorkflowsDone m_loanUpdaterWorkflowDone;

        /// <summary>
        /// Callback from RMSDK called to report workflow errors
        /// </summary>
        private readonly NativeCommandExecutor.ReportWorkflowError m_loanUpdaterWorkflowError;

        /// <summary>
        /// The Adobe accounts known to the reader app.
        /// </summary>
        private readonly string[] m_accounts;

        /// <summary>
        /// This refers to the RmsdkLoanReturner, so it can be disposed later.
        /// </summary>
        private readonly IntPtr m_loanReturner;

        /// <summary>
        /// The URL of the relevant &quot;bundle&quot; or &quot;loan&quot;
        /// (i.e. a book with a restricted usage count or time limit).
        /// Corresponds to the value of the returnable field of API,
        /// but we don't call it that because we don't call it anything
        /// in the API either.
        /// </summary>
        private readonly string m_loanId;

        /// <summary>
        /// The index of the current Adobe ID in the accounts array.
        /// This is updated after each loan return attempt.
        /// </summary>
        // ReSharper disable NotAccessedField.Local
        private int m_currentAccountIndex;
        // ReSharper restore NotAccessedField.Local

        /// <summary>
        /// A switch that RMSDK callback can set when there's no error,
        /// causing the loan return thread to see the success status of the
        /// loan return operation.
        /// </summary>
        private bool m_loanReturnSucceeded;

        /// <summary>
        /// A switch that RMSDK callback can set when there's an error,
        /// causing the loan return thread to see the success status of the
        /// loan return operation.
        ///
        /// NOTE: cannot be set to two different values such that it always
        /// shows failure if the desired (or any) value is received. Find new
        /// representaiton if this is the desired behaviour.</summary>
        
        private bool m_loanReturnHadAnError;

        /// <summary>
        /// A flag value indicating what workflows have been completed. The
        /// loan return procedure signals completeness when the value
        /// matches a certain number.
        /// </summary>
        private uint m_completedWorkflows;

        /// <summary>
        /// Constructor for the loan returner, which needs to know the
        /// URL of the loan that is to be removed.
        /// </summary>
        /// <param name="loanId">URL of the loan</param>
        public LoanReturner(string loanId)
        {
            m_loanUpdaterWorkflowDone = LoanUpdaterWorkflowDone;
            m_loanUpdaterWorkflowError = LoanUpdaterWorkflowError;
            m_loanId = loanId;
            var activator = Pages.App.Instance.Activator;
            var accountsList = new System.Collections.Generic.List<string>(activator.GetNumUserIDs());
            for (var account = 0; account < activator.GetNumUserIDs(); ++account)
            {
                accountsList.Add(activator.GetUserID(account));
            }
            m_accounts = accountsList.ToArray();
            m_currentAccountIndex = 0;

            m_loanReturner = NativeCommandExecutor.Instance.CreateLoanReturner();
            NativeCommandExecutor.Instance.SetDelegateForLoanReturner(m_loanReturner,
                m_loanUpdaterWorkflowDone, EmptyDrmProcessorClient.Instance.ReportWorkflowProgress,
                m_loanUpdaterWorkflowError, EmptyDrmProcessorClient.Instance.RequestPassHash,
                EmptyDrmProcessorClient.Instance.ReportFollowUpUrl);
        }

        /// <summary>
        /// This function actually returns the loan and reports success status.
        /// </summary>
        /// <remarks>
        /// The way this code is intended to be used involves calling it until
        /// it succeeds, but that would include updating success status in
        /// the dataset. The code would then apply e.g. queries that ignore
        /// already returned loans, and if it calls this function again,
        /// we would report success again (the loan is returned).
        /// <para>
        /// This may matter only e.g. with multiple call sites, with one
        /// of them lacking awareness of this behaviour. (Update: not true
        /// after TFS 44, where the loan return succeeded unless all of our users
        /// have been exhausted).</para>
        /// </remarks>
        /// <returns>TRUE if the loan return succeeded, FALSE otherwise.</returns>
        public bool ReturnLoan()
        {
            // If this function is continually called for failing
            // cases, next function call will for example succeed
            // right now.
            m_loanReturnSucceeded = false;
            m_loanReturnHadAnError = false;
            m_completedWorkflows = 0u;

            if (m_accounts.Length == 0)
            {
                NativeCommandExecutor.Instance.ReturnLoan(m_loanReturner, m_loanId);
                return m_loanReturnSucceeded;
            }
            NativeCommandExecutor.Instance.ReturnLoanForUser(m_loanReturner, m_loanId, m_accounts[0]);
            return m_loanReturnSucceeded;
        }

        /// <summary>
        /// This function will be called when one or more workflows complete.
        /// We use it to determine when we have completed both the notification
        /// and loan return workflows so that we can wrap up the operation.
        /// </summary>
        /// <param name="workflows">identifier of workflow making report</param>
        private void LoanUpdaterWorkflowDone(uint workflows)
        {
            m_completedWorkflows |= workflows;

            if (m_completedWorkflows == (c_loanReturnWorkflow | c_notifyWorkflow))
            {
                m_loanReturnSucceeded = !m_loanReturnHadAnError;
            }
        }

        /// <summary>
        /// This function will be called when a workflow reports an error. This is
        /// used to tell when we have failed to return a loan. In that case we can
        /// try returning a loan with the next account.
        /// </summary>
        /// <param name="workflow">identifier of workflow making report</param>
        /// <param name="errorCode">A string containing the display message.</param>
        private void LoanUpdaterWorkflowError(uint workflow, [MarshalAs(UnmanagedType.LPWStr)] string errorCode)
        {
            int lastAccountIndex = m_accounts.Length - 1;
            if (m_currentAccountIndex < lastAccountIndex)
            {
                ++m_currentAccountIndex;
                NativeCommandExecutor.Instance.ReturnLoanForUser(m_loanReturner, m_loanId, m_accounts[m_currentAccountIndex]);
            }
            else
            {
                // If this is the last account, it becomes designated 'any account' per RUSDK.

                if (m_currentAccountIndex == lastAccountIndex)
                {
                    ++m_currentAccountIndex;
                    NativeCommandExecutor.Instance.ReturnLoan(m_loanReturner, m_loanId);
                }
                else
                {
                    // on last try, signal failure
                    m_loanReturnHadAnError = true;
                }
            }
        }

        /// <summary>
        /// Disposes the native loan returner.
        /// </summary>
        public void Dispose()
        {
            NativeCommandExecutor.Instance.DisposeLoanReturner(m_loanReturner);
        }
    }
}
