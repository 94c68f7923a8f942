using System.Runtime.InteropServices;

namespace TormeRa.Interop
{
    /// <summary>
    /// This class acts as a singleton 'client' of download procedures, when we don't
    /// need any extra information from the caller - i.e. instead, 'passHash' is
    /// just called to include passHashed credentials.
    /// Owing to the nature of this class, it presumably fails on accounts/books that
    /// need those extra parameters to succeed downloading. (Update (oct 2014): We think this doesn't work anymore.)
    /// </summary>
    public class EmptyDrmProcessorClient
    {
        // the one instance
        private static readonly EmptyDrmProcessorClient s_instance;
        private readonly NativeCommandExecutor.WorkflowsDone m_workflowsDone;
        private readonly NativeCommandExecutor.ReportWorkflowProgress m_reportWorkflowProgress;
        private readonly NativeCommandExecutor.ReportWorkflowError m_reportWorkflowError;
        private readonly NativeCommandExecutor.RequestPassHash m_requestPassHash;
        private readonly NativeCommandExecutor.ReportFollowUpURL m_reportFollowUpUrl;

        /// <summary>
        /// This gets the singleton instance and should be used instead of a constructor.
        /// </summary>
        public static EmptyDrmProcessorClient Instance
        {
            get { return s_instance; }
        }

        /// <summary>
        /// Encapsulates the method to be called by the native code when
        /// a workflow is completed.
        /// </summary>
        internal NativeCommandExecutor.WorkflowsDone WorkflowsDone
        {
            get { return m_workflowsDone; }
        }

        /// <summary>
        /// Encapsulates the method to be called by the native code to
        /// report the progress of a workflow.
        /// </summary>
        internal NativeCommandExecutor.ReportWorkflowProgress ReportWorkflowProgress
        {
            get { return m_reportWorkflowProgress; }
        }

        /// <summary>
        /// Encapsulates the method to be called by the native code if
        /// a workflow reports an error.
        /// </summary>
        internal NativeCommandExecutor.ReportWorkflowError ReportWorkflowError
        {
            get { return m_reportWorkflowError; }
        }

        /// <summary>
        /// Encapsulates the method to be called by the native code if
        /// a pass hash is required.
        /// </summary>
        internal NativeCommandExecutor.RequestPassHash RequestPassHash
        {
            get { return m_requestPassHash; }
        }

        /// <summary>
        /// Encapsulates the method to be called by the native code if
        /// a follow up URL is provided.
        /// </summary>
        internal NativeCommandExecutor.ReportFollowUpURL ReportFollowUpUrl
        {
            get { return m_reportFollowUpUrl; }
        }

        /// <summary>
        /// Creates the singleton instance for use in the class.
        /// </summary>
        static EmptyDrmProcessorClient()
        {
            s_instance = new EmptyDrmProcessorClient();
        }

        /// <summary>
        /// Constructs (initializes, actually - singletons yo) the singleton instance.
        /// </summary>
        private EmptyDrmProcessorClient()
        {
          
            // Create the delegates used for callbacks by utilizing this class.

            m_workflowsDone = WorkflowsDoneImpl;
            m_reportWorkflowProgress = ReportWorkflowProgressImpl;
            m_reportWorkflowError = ReportWorkflowErrorImpl;
            m_requestPassHash = RequestPassHashImpl;
            m_reportFollowUpUrl = ReportFollowUpURLImpl;

        }

        /// <summary>
        /// This is an empty implementation of the WorkflowsDone
        /// delegate used as a callback in the native code.
        /// </summary>
        /// <param name="workflows">The set of workflows that was completed.</param>
        private void WorkflowsDoneImpl(uint workflows)
        {
        }

        /// <summary>
        /// The callback called to report workflow progress.
        /// </summary>
        /// <param name="workflow">identifier of workflow making report</param>
        /// <param name="title">The description of the progress</param>
        /// <param name="progress">The progress value between 0 and 100.</param>
        private void ReportWorkflowProgressImpl(uint workflow, [MarshalAs(UnmanagedType.LPWStr)] string title, double progress)
        {
        }

        /// <summary>
        /// The callback called to report an error while executing a workflow.
        /// </summary>
        /// <param name="workflow">identifier of workflow making report</param>
        /// <param name="errorCode">A string containing the error code.</param>
        private void ReportWorkflowErrorImpl(uint workflow, [MarshalAs(UnmanagedType.LPWStr)] string errorCode)
        {           
        }

        /// <summary>
        /// Called to request a pass hash from the rights management system during
        /// the process of acquiring Adept credentials
        /// </summary>
        
        private void RequestPassHashImpl()
        {
        }

        /// <summary>
        /// Called to report a follow up URL from the rights management
        /// server during a workflow.
        /// </summary>
        /// <param name="url">The follow up URL (as wchar_t*) returned by the rights management server.</param>
        private void ReportFollowUpURLImpl([MarshalAs(UnmanagedType.LPWStr)] string url)
        {
        }
    }
}
