/*
 * Keeps error actions in the order added and, for a full error message, returns the first one
 * whose error code is a prefix of that message, or null when none matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TormeRa.Interop
{
    public class RmsdkErrorActionDictionary<T>
    {
        #region members

        protected readonly List<RmsdkErrorAction<T>> m_errorActionList;

        #endregion

        #region public interface

        public RmsdkErrorActionDictionary()
        {
            m_errorActionList = new List<RmsdkErrorAction<T>>();
        }

        public void AddErrorAction(RmsdkErrorAction<T> errorAction)
        {
            m_errorActionList.Add(errorAction);
        }

        public RmsdkErrorAction<T> GetErrorAction(string fullErrorMsg)
        {
            // Null or empty messages are rejected with ArgumentException before any search.
            if (String.IsNullOrEmpty(fullErrorMsg))
            {
                throw new ArgumentException("The parameter 'fullErrorMsg' should be a valid string.");
            }

            return m_errorActionList.FirstOrDefault(e => e.Matches(fullErrorMsg));
        }

        #endregion
    }
}
