using System;
using System.Linq;
using TormeRa.DocumentDescription;
using TormeRa.Interop;

namespace TormeRa.Include
{
    /// <summary>
    /// The word on one side of a location, found with the document's content iterator:
    /// the piece of content that ends after the location (looking right) or that starts
    /// before it (looking left).
    /// </summary>
    public class WordSelection : IDisposable
    {
        private readonly Range m_range;

        public bool IsValid { get; set; }

        /// <summary>
        /// How many non-blank characters the selection holds.
        /// </summary>
        public int Diff { get; }

        public WordSelection(Document document, Location location, bool lookRight)
        {
            if (location == null || location == IntPtr.Zero)
            {
                return;
            }

            using (var iterator = new ContentIterator(document.GetContentIterator(location)))
            {
                if (!iterator.IsValid)
                {
                    return;
                }

                Location first, second;
                if (lookRight)
                {
                    NativeCommandExecutor.Instance.MoveIteratorToNext(iterator);
                    second = new Location(NativeCommandExecutor.Instance.GetLocationOnIterator(iterator));
                    NativeCommandExecutor.Instance.MoveIteratorToPrevious(iterator);
                    first = new Location(NativeCommandExecutor.Instance.GetLocationOnIterator(iterator));
                }
                else
                {
                    NativeCommandExecutor.Instance.MoveIteratorToPrevious(iterator);
                    first = new Location(NativeCommandExecutor.Instance.GetLocationOnIterator(iterator));
                    NativeCommandExecutor.Instance.MoveIteratorToNext(iterator);
                    second = new Location(NativeCommandExecutor.Instance.GetLocationOnIterator(iterator));
                }

                m_range = new Range(first, second);
            }

            IsValid = m_range.Beginning != IntPtr.Zero && m_range.End != IntPtr.Zero;
            if (IsValid)
            {
                Diff = document.GetText(m_range).Count(c => !char.IsWhiteSpace(c));
            }
        }

        public bool PointsToSameLocations(WordSelection rightWordSelection)
        {
            return NativeCommandExecutor.Instance.CompareLocations(m_range.Beginning, rightWordSelection.m_range.Beginning) == 0
                && NativeCommandExecutor.Instance.CompareLocations(m_range.End, rightWordSelection.m_range.End) == 0;
        }

        /// <summary>
        /// A range of its own, so that it outlives this selection.
        /// </summary>
        public Range GetRange()
        {
            return new Range(new Location(m_range.Beginning), new Location(m_range.End));
        }

        public void Dispose()
        {
            if (m_range != null)
            {
                m_range.Dispose();
            }
        }
    }
}
