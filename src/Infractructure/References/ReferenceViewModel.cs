/*
 * View model for one bibliographic reference in a list. The constructor splits the reference and
 * citation strings into left, italic and right parts for display. Compare gives the sort order:
 * author or title, then year, then page. The two clipboard methods build plain-text or HTML output
 * from the excerpt, reference and citation selected by flags. Selection and visibility properties
 * notify bindings through SetProperty.
 */
using System;
using System.Net;
using System.Text;
using TormeRa.Pages;
using TormeRa.ViewModels;

namespace TormeRa.Infractructure.References
{
    public class ReferenceViewModel : ViewModelBase
    {
        /// <summary>
        /// Reference
        /// </summary>
        private Reference _reference;
        /// <summary>
        /// The text parts below are built from this value in the constructor and are not rebuilt if
        /// it is replaced later.
        /// </summary>
        public Reference Reference
        {
            get { return _reference; }
            set { SetProperty(ref _reference, value); }
        }

        /// <summary>
        /// IsSelected
        /// </summary>
        private bool _isSelected;
        /// <summary>
        /// Selection and button visibility state is only stored and announced here; nothing in this
        /// class reads it.
        /// </summary>
        public bool IsSelected
        {
            get { return _isSelected; }
            set { SetProperty(ref _isSelected, value); }
        }

        /// <summary>
        /// IsSelectedVisible
        /// </summary>
        private bool _isSelectedVisible;
        public bool IsSelectedVisible
        {
            get { return _isSelectedVisible; }
            set { SetProperty(ref _isSelectedVisible, value); }
        }

        /// <summary>
        /// IsActionButtonsVisible
        /// </summary>
        private bool _isActionButtonsVisible;
        public bool IsActionButtonsVisible
        {
            get { return _isActionButtonsVisible; }
            set { SetProperty(ref _isActionButtonsVisible, value); }
        }

        /// <summary>
        /// Reference text left
        /// </summary>
        public string ReferencePartLeft { get; private set; }

        /// <summary>
        /// Reference text middle
        /// </summary>
        public string ReferencePartMiddle { get; private set; }

        /// <summary>
        /// Reference text right
        /// </summary>
        public string ReferencePartRight { get; private set; }

        /// <summary>
        /// Citation text left
        /// </summary>
        public string CitationPartLeft { get; private set; }

        /// <summary>
        /// Citation text middle
        /// </summary>
        public string CitationPartMiddle { get; private set; }

        /// <summary>
        /// Citation text right
        /// </summary>
        public string CitationPartRight { get; private set; }

        /// <summary>
        /// Reference must be set first, because both extraction methods read it.
        /// </summary>
        public ReferenceViewModel(Reference reference)
            : base(null)
        {
            Reference = reference;
            ExtractReferenceParts();
            ExtractCitationParts();
        }

        /// <summary>
        /// Returns a negative, zero or positive value, like string.Compare. For example, two
        /// references by the same author from 2001 and 1998 put 1998 first.
        /// </summary>
        public int Compare(ReferenceViewModel referenceViewModelToCompare)
        {
            // 1) Sort by authors
            string author = Reference.HaveAuthors ? Reference.Authors : Reference.Title;
            string authorToCompare = referenceViewModelToCompare.Reference.HaveAuthors
                ? referenceViewModelToCompare.Reference.Authors
                : referenceViewModelToCompare.Reference.Title;

            int sortResult = string.Compare(author, authorToCompare, StringComparison.CurrentCultureIgnoreCase);
            if (sortResult == 0)
            {
                // 2) Sort by date
                int date;
                bool haveDate = int.TryParse(Reference.YearPublished, out date);

                int dateToCompare;
                bool haveDateToCompare = int.TryParse(referenceViewModelToCompare.Reference.YearPublished, out dateToCompare);

                // Years count only when both parse as integers. Otherwise sortResult stays 0 and
                // the pages decide.
                if (haveDate && haveDateToCompare)
                {
                    sortResult = date.CompareTo(dateToCompare);
                }
            }

            // A difference in author, or in year for the same author, settles the order; only a
            // full tie falls through to the page.
            if (sortResult != 0)
            {
                return sortResult;
            }

            // 3) Sort by page
            return Reference.Page.CompareTo(referenceViewModelToCompare.Reference.Page);
        }

        public string GetClipboardTextContent(ReferenceClipboardOptions referenceClipboardOptions)
        {
            StringBuilder stringBuilder = new StringBuilder();

            // Sections appear in the fixed order excerpt, reference, citation. A blank line
            // separates two present sections, and none trails the last; for example, Excerts with
            // Citations gives the excerpt, two newlines, then the citation.
            bool hasCitations = referenceClipboardOptions.HasFlag(ReferenceClipboardOptions.Citations);
            bool hasReferences = referenceClipboardOptions.HasFlag(ReferenceClipboardOptions.References);

            if (referenceClipboardOptions.HasFlag(ReferenceClipboardOptions.Excerts))
            {
                stringBuilder.Append($"{Reference.Excerpt}");

                if (hasCitations || hasReferences)
                {
                    stringBuilder.Append($"{Environment.NewLine}{Environment.NewLine}");
                }
            }

            if (hasReferences)
            {
                stringBuilder.Append($"{Reference.ReferenceOutputNoTag}");

                if (hasCitations)
                {
                    stringBuilder.Append($"{Environment.NewLine}{Environment.NewLine}");
                }
            }

            if (hasCitations)
            {
                stringBuilder.Append($"{Reference.CitationOutputNoTag}");
            }

            return stringBuilder.ToString();
        }

        public string GetClipboardHtmlContent(ReferenceClipboardOptions referenceClipboardOptions)
        {
            StringBuilder stringBuilder = new StringBuilder();

            bool hasCitations = referenceClipboardOptions.HasFlag(ReferenceClipboardOptions.Citations);
            bool hasReferences = referenceClipboardOptions.HasFlag(ReferenceClipboardOptions.References);

            // Same section order as the text version, inside one paragraph and separated by
            // <br><br>. Only the excerpt is HTML-encoded; the reference and citation come in their
            // HTML-tagged form and are appended unchanged.
            stringBuilder.Append("<p>");
            if (referenceClipboardOptions.HasFlag(ReferenceClipboardOptions.Excerts))
            {
                stringBuilder.Append($"{WebUtility.HtmlEncode(Reference.Excerpt)}");

                if (hasCitations || hasReferences)
                {
                    stringBuilder.Append("<br><br>");
                }
            }

            if (hasReferences)
            {
                stringBuilder.Append(Reference.ReferenceOutputWithHtmlTag);

                if (hasCitations)
                {
                    stringBuilder.Append("<br><br>");
                }
            }

            if (hasCitations)
            {
                stringBuilder.Append($"{Reference.CitationOutputWithHtmlTag}");
            }

            stringBuilder.Append("</p>");

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Splits ReferenceOutput at the first italic start tag and the first italic end tag. With
        /// start tag S and end tag E, "Smith. STitleE. 2001" gives "Smith. ", "Title" and ". 2001".
        /// </summary>
        private void ExtractReferenceParts()
        {
            int italicStart = Reference.ReferenceOutput.IndexOf(Reference.ItalicStartTag, StringComparison.Ordinal);
            if (italicStart >= 0)
            {
                // An end tag must follow the start tag; otherwise the computed Substring length is
                // negative and Substring throws.
                int italicEnd = Reference.ReferenceOutput.IndexOf(Reference.ItalicEndTag, StringComparison.Ordinal);

                ReferencePartLeft = Reference.ReferenceOutput.Substring(0, italicStart);
                ReferencePartMiddle = Reference.ReferenceOutput.Substring(italicStart + Reference.ItalicStartTag.Length, italicEnd - italicStart - Reference.ItalicStartTag.Length);
                ReferencePartRight = Reference.ReferenceOutput.Substring(italicEnd + Reference.ItalicEndTag.Length, Reference.ReferenceOutput.Length - italicEnd - Reference.ItalicEndTag.Length);

                // Link tags are removed only from the right part; the left and middle parts keep
                // any they contain.
                ReferencePartRight = ReferencePartRight.Replace(Reference.LinkStartTag, "").Replace(Reference.LinkEndTag, "");
            } else
            {
                // Without italics, the whole text goes to the left part, and the middle and right
                // parts stay null.
                ReferencePartLeft = Reference.ReferenceOutput;
            }
        }

        /// <summary>
        /// Same split as ExtractReferenceParts, applied to CitationOutput and written to the
        /// citation parts.
        /// </summary>
        private void ExtractCitationParts()
        {
            int italicStart = Reference.CitationOutput.IndexOf(Reference.ItalicStartTag, StringComparison.Ordinal);
            if (italicStart >= 0)
            {
                int italicEnd = Reference.CitationOutput.IndexOf(Reference.ItalicEndTag, StringComparison.Ordinal);

                CitationPartLeft = Reference.CitationOutput.Substring(0, italicStart);
                CitationPartMiddle = Reference.CitationOutput.Substring(italicStart + Reference.ItalicStartTag.Length, italicEnd - italicStart - Reference.ItalicStartTag.Length);
                CitationPartRight = Reference.CitationOutput.Substring(italicEnd + Reference.ItalicEndTag.Length, Reference.CitationOutput.Length - italicEnd - Reference.ItalicEndTag.Length);

                // As with references, only the right part loses its link tags.
                CitationPartRight = CitationPartRight.Replace(Reference.LinkStartTag, "").Replace(Reference.LinkEndTag, "");
            } else
            {
                CitationPartLeft = Reference.CitationOutput;
            }
        }
    }
}
