using System;

namespace TormeRa.Interop
{
    public class RmsdkErrorAction<T>
    {
        private readonly string m_errorCode;
        private readonly T m_error;

        private readonly Action<string[], IntPtr> m_errorAction;
        private readonly Func<bool> m_errorActionFailed;
        private readonly bool m_repeatableErrorAction;

        private readonly bool m_isIgnorable;

        #region properties

        public T Error
        {
            get
            {
                return m_error;
            }
        }

        public bool IsThereErrorAction
        {
            get
            {
                return m_errorAction != null;
            }
        }

        public bool RepeatableErrorAction
        {
            get
            {
                return m_repeatableErrorAction;
            }
        }

        public bool IsIgnorable
        {
            get
            {
                return m_isIgnorable;
            }
        }
        #endregion

        public RmsdkErrorAction (string errorCode, T error, Action<string[], IntPtr> errorAction, Func<bool> errorActionFailed = null, bool repeatableErrorAction = false, bool isIgnorable = false)
        {
            m_errorCode = errorCode;
            m_error = error;
            m_errorAction = errorAction;
            m_errorActionFailed = errorActionFailed;
            m_repeatableErrorAction = repeatableErrorAction;
            m_isIgnorable = isIgnorable;
        }

        public bool Matches(string fullErrorMsg)
        {
            return fullErrorMsg.StartsWith(m_errorCode);
        }

        public void PerformErrorAction(string fullErrorMsg, IntPtr document)
        {
            if (m_errorAction == null)
            {
                return;
            }

            // we extract parameters from the error that the RMSDK returns
            // an example of RMSDK error would be "E_RMP_INVALID_PARAMETER Cannot decode license. This license has a expiration date that is not covered by its certificate."
            // we split all the words in the error and put them all on an array of strings we ignore the first element of the array the actual error code
            string[] errorParameters = fullErrorMsg.Split(new char[] {' '}, StringSplitOptions.RemoveEmptyEntries);
            string[] errorParametersOnly = new string[errorParameters.Length - 1];
            Array.Copy(errorParameters, 1, errorParametersOnly, 0, errorParametersOnly.Length);

            m_errorAction(errorParametersOnly, document);
        }

        public bool PerformErrorActionFailed()
        {
            return m_errorActionFailed != null && m_errorActionFailed();
        }
    }
}
