/*
 * Location wraps a native location handle, reads its page position once when built, and formats it
 * as text through a retry loop that grows the buffer; disposing releases the handle once and then
 * clears it. Range pairs two Locations with an optional highlight type and index, owns both of
 * them, and caches its text form until the beginning is replaced.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace TormeRa.Interop
{
    public class Location : IDisposable
    {
        private const int E_SHORTBUFFER = -2147024774;

        private IntPtr m_loc;

        public double Page { get; private set; }

        #region constructors

        public Location(IntPtr rmLocation)
        {
            m_loc = rmLocation;

            if (m_loc != IntPtr.Zero)
            {
                Page = NativeCommandExecutor.Instance.GetPagePositionFromLocation(m_loc);
            }
        }

        /// <summary>
        /// Shares the other instance's handle and asks NativeCommandExecutor to add a reference, so
        /// each copy can later release its own reference in Dispose.
        /// </summary>
        public Location(Location location)
        {
            m_loc = location.m_loc;
            NativeCommandExecutor.Instance.AddRefLocation(this);

            if (m_loc != IntPtr.Zero)
            {
                Page = NativeCommandExecutor.Instance.GetPagePositionFromLocation(m_loc);
            }
        }

        #endregion

        public static implicit operator IntPtr(Location loc)
        {
            return loc.m_loc;
        }

        public override string ToString()
        {
            var sb = new StringBuilder(64);
            string locString;

            // we repeat this because we don't know the true size we need
            // for the string buffer until we actually retrieve the data
            while (true)
            {
                try
                {
                    NativeCommandExecutor.Instance.GetBookmarkLocation(m_loc, sb, sb.Capacity);
                    locString = sb.ToString();
                }
                catch (COMException ex)
                {
                    if (ex.ErrorCode == E_SHORTBUFFER)
                    {
                        // Starting at 64 characters, each short-buffer COMException doubles the
                        // capacity (64, 128, 256, and so on) and retries the call; any other
                        // COMException propagates unchanged.
                        sb.Capacity *= 2;
                        continue;
                    }

                    throw;
                }

                break;
            }

            return locString;
        }

        #region IDisposable members

        public void Dispose()
        {
            if (m_loc != IntPtr.Zero)
            {
                NativeCommandExecutor.Instance.ReleaseLocation(this);
            }

            // Zeroing the handle makes a second Dispose skip the release call.
            m_loc = IntPtr.Zero;
        }

        #endregion
    }

    public class Range : IDisposable
    {
        private Location m_beginning;
        private readonly Location m_end;
        private HighlightType? m_highlightType;
        private int? m_index;

        #region properties

        public Location Beginning
        {
            get
            {
                return m_beginning;
            }
        }

        public Location End
        {
            get
            {
                return m_end;
            }
        }

        public HighlightType HighlightType
        {
            get
            {
                // Throws InvalidOperationException if no highlight type has been set yet; check
                // IsFull first.
                return m_highlightType.Value;
            }

            set
            {
                m_highlightType = value;
            }
        }

        public int Index
        {
            get
            {
                return m_index.Value;
            }

            set
            {
                m_index = value;
            }
        }

        public bool IsValid
        {
            get
            {
                return Beginning != null && End != null;
            }
        }

        public bool IsFull
        {
            get
            {
                // True only when both ends exist and the highlight type and the index have both
                // been assigned.
                return IsValid && m_highlightType != null && m_index != null ? true : false;
            }
        }

        #endregion properties

        #region constructors

        public Range(Location beginning, Location end)
        {
            m_beginning = beginning;
            m_end = end;
        }

        #endregion constructors

        public void ResetBeginning(Location beginning)
        {
            // Clearing the cached text makes the next ToString rebuild it from the new beginning;
            // the old beginning is disposed because the range owns it.
            desc = null;
            m_beginning.Dispose();
            m_beginning = beginning;
        }

        private string desc;
        public override string ToString()
        {
            // Built once as "beginning : end" and then reused, since each Location.ToString goes
            // through the native call.
            if (desc == null)
                desc = Beginning.ToString() + " : " + End.ToString();
            return desc;
        }

        #region IDisposable members

        /// <summary>
        /// Disposes both ends, so Locations passed to the constructor must not be used after the
        /// range is disposed.
        /// </summary>
        public void Dispose()
        {
            if (m_beginning != null)
            {
                m_beginning.Dispose();
            }

            if (m_end != null)
            {
                m_end.Dispose();
            }
        }

        #endregion
    }
}
