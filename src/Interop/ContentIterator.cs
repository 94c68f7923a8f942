/*
 * Wraps a native content-iterator handle so callers can test it for zero, pass it back as an
 * IntPtr, and hand it to NativeCommandExecutor for release when disposed.
 */
using System;

namespace TormeRa.Interop
{
    public class ContentIterator : IDisposable
    {
        private readonly IntPtr m_iterator;

        #region properties

        public bool IsValid
        {
            get
            {
                return m_iterator != IntPtr.Zero;
            }
        }

        #endregion properties

        #region constructors

        public ContentIterator(IntPtr iterator)
        {
            m_iterator = iterator;
        }

        #endregion constructors

        public static implicit operator IntPtr(ContentIterator iterator)
        {
            return iterator.m_iterator;
        }

        #region IDisposable Members

        public void Dispose()
        {
            // A zero handle was never obtained, so there is nothing to release.
            if (m_iterator != IntPtr.Zero)
            {
                NativeCommandExecutor.Instance.ReleaseContentIterator(m_iterator);
            }
        }

        #endregion IDisposable Members
    }
}
