/*
 * Maps error codes to entries that carry a typed error value and a localized message looked up
 * from a resource id when the entry is built. Subclasses fill the protected list and a fallback
 * entry; GetErrorInformation picks an entry by prefix match and returns it with its handled flag
 * cleared, and callers then mark it with SetErrorAsHandled.
 */
using System;
using System.Collections.Generic;

namespace TormeRa.Interop
{
    public class RmsdkErrorInformation<T>
    {
        private readonly string m_errorCode;
        private readonly T m_error;
        private readonly string m_errorMessage;

        public bool m_wasHandled;

        #region properties

        public T Error
        {
            get
            {
                return m_error;
            }
        }

        public string Message
        {
            get
            {
                return m_errorMessage;
            }
        }

        public bool WasHandled
        {
            get
            {
                return m_wasHandled;
            }
        }

        #endregion

        public RmsdkErrorInformation(string errorCode, T error, string errorMessageResourceId)
        {
            m_errorCode = errorCode;
            m_error = error;
            // The message is resolved once here, so it reflects the resources as they were at
            // construction time.
            m_errorMessage = TormeRa.Pages.App.GetString(errorMessageResourceId);
            m_wasHandled = false;
        }

        public bool Matches(string errorCode)
        {
            // True when the given code begins with this entry's code, so a code followed by extra
            // text still matches.
            return errorCode.StartsWith(m_errorCode);
        }

        public void SetErrorAsHandled()
        {
            m_wasHandled = true;
        }

        public void ResetHandled()
        {
            m_wasHandled = false;
        }
    }

    // we actually keep all errors as a list because some of them have the same error ID but don't have the same parameters
    // i.e: a couple error both converge to E_NET_PROVIDER_ERROR
    public abstract class RmsdkErrorDictionary<T>
    {
        protected readonly List<RmsdkErrorInformation<T>> m_errorInfoList;
        protected RmsdkErrorInformation<T> m_genericError;

        #region public interface

        public RmsdkErrorDictionary()
        {
            m_errorInfoList = new List<RmsdkErrorInformation<T>>();
        }

        public RmsdkErrorInformation<T> GetErrorInformation(string errorCode)
        {
            if (String.IsNullOrEmpty(errorCode))
            {
                throw new ArgumentException("The parameter 'errorCode' should be a valid string.");
            }

            string effectiveErrorCode = errorCode;
            // TormeRa doesn't distinguish between E_LANVOVEX_NOT_AUTHENTICATED and this kind of errors
            if (effectiveErrorCode.Contains("E_LANVOVEX") && effectiveErrorCode.Contains("_AUTH"))
            {
                // Example: "E_LANVOVEX_NOT_AUTHENTICATED" contains both parts and is looked up as
                // E_AUTH_FAILED.
                effectiveErrorCode = "E_AUTH_FAILED";
            }

            RmsdkErrorInformation<T> errorInfo = null;
            // The loop does not stop at a match, so when several entries match, the last one in
            // list order wins.
            foreach (RmsdkErrorInformation<T> errorInfoElement in m_errorInfoList)
            {
                if (errorInfoElement.Matches(effectiveErrorCode))
                {
                    errorInfo = errorInfoElement;
                }
            }

            if (errorInfo == null)
            {
                // The fallback entry set by the subclass is returned when nothing matches.
                errorInfo = m_genericError;
            }

            // Entries are shared between lookups, so the handled flag left by a previous error is
            // cleared here.
            errorInfo.ResetHandled();

            return errorInfo;
        }

        #endregion
    }
}
