using System;
using System.Windows;
using TormeRa.DocumentDescription;
using TormeRa.Interop;

namespace TormeRa.Include
{
    /// <summary>
    /// The text the reader has selected: its range, the rectangles it covers on the
    /// page, and the selection highlight that marks it.
    /// </summary>
    public class SelectedText : IDisposable
    {
        private readonly Document m_document;

        public Range Range { get; set; }

        public Rect[] Rectangles { get; set; }

        public SelectedText(Range currentRange, Document document)
        {
            m_document = document;
            Range = currentRange;
            Rectangles = document.GetRectangles(currentRange);
        }

        public void MarkSelectedText()
        {
            Range.HighlightType = HighlightType.Selection;
            m_document.HighlightRange(Range);
        }

        public void UnmarkSelectedText()
        {
            m_document.RemoveHighlight(Range);
        }

        /// <summary>
        /// The range stays alive: it may live on as an annotation's range.
        /// </summary>
        public void Dispose()
        {
            Rectangles = null;
        }
    }
}
