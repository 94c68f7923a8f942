/*
 * Holds the two callbacks that report how an activation ended: one with no arguments for success,
 * and one that receives the error information on failure. Both are set in the constructor and only
 * read afterwards.
 */
using System;
using TormeRa.Interop;

namespace TormeRa.Reader
{
    public class ActivationCompletionHandler
    {
        private readonly Action m_successHandler;
        private readonly Action<RmsdkErrorInformation<ActivationError>> m_failureHandler;

        public Action SuccessHandler { get { return m_successHandler; } }
        public Action<RmsdkErrorInformation<ActivationError>> FailureHandler { get { return m_failureHandler; } }

        public ActivationCompletionHandler(Action successHandler, Action<RmsdkErrorInformation<ActivationError>> failureHandler)
        {
            m_successHandler = successHandler;
            m_failureHandler = failureHandler;
        }

    }
}
