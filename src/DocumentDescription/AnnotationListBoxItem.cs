using System;
using TormeRa.Infractructure;
using TormeRa.Settings;
using TormeRa.ViewModels;

namespace TormeRa.DocumentDescription
{
    /// <summary>
    /// One entry of the notes list: what the list shows of an annotation, and the way to it.
    /// </summary>
    public class AnnotationListBoxItem
    {
        private readonly Annotation m_annotation;
        private readonly ReaderViewModel m_viewModel;
        private readonly string m_pageName;
        private readonly string m_date;
        private readonly string m_excerpt;

        public AnnotationType Type { get { return m_annotation.Type; } }
        public string PageName { get { return m_pageName; } }
        public string Date { get { return m_date; } }
        public string Excerpt { get { return m_excerpt; } }
        public string Note { get { return m_annotation.Type == AnnotationType.Note ? m_annotation.Content : string.Empty; } }
        public string HighlightColor { get { return m_annotation.HighlightColor; } }

        public AnnotationListBoxItem(Annotation annotation, ReaderViewModel viewModel)
        {
            m_annotation = annotation;
            m_viewModel = viewModel;
            m_pageName = annotation.GetHumanReadablePageNumber(viewModel);
            m_date = annotation.Date.HasValue ? AppSettings.ConvertDateTimeToFormattedString(annotation.Date.Value.ToLocalTime()) : string.Empty;
            m_excerpt = annotation.GetName(viewModel);
        }

        /// <summary>
        /// Goes to the start of the annotation, or to the page of its surface when it has no start.
        /// </summary>
        public void GoTo()
        {
            if (!String.IsNullOrEmpty(m_annotation.Start))
            {
                m_viewModel.GoToCfi(m_annotation.Start, true);
                return;
            }

            int page = m_annotation.GetPageNoFromSurfaceInfo();
            if (page > 0)
            {
                m_viewModel.GoToHumanReadablePage(page);
            }
        }
    }
}
