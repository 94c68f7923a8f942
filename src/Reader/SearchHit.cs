/*
 * Captures one search result: the page of the match, the matched text, and short context before
 * and after it. All of this is built once in the constructor by walking a content iterator
 * backward and forward from the match range. GenerateContent turns these strings into a wrapped
 * text block of limited size, with a grey bold page label, the context in normal weight and the
 * match in bold. Locations are compared against IntPtr.Zero and are disposed as the walks move
 * past them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

using TormeRa.DocumentDescription;
using TormeRa.Interop;
using TormeRa.Pages;

namespace TormeRa.Reader
{
    public class SearchHit
        : IDisposable
    {
        private const string c_fontFamily = "Segoe UI";
        private static readonly SolidColorBrush s_pageBrush = Brushes.Gray;
        private const double c_pagePrefixFontSize = 11;
        private const double c_excerptFontSize = 14;

        private const int c_textBlockMaxWidth = 310;
        private const int c_textBlockMaxHeight = 48;

        private readonly int m_page;
        private readonly string m_pageName;
        private readonly string m_prefixText;
        private readonly string m_searchText;
        private readonly string m_suffixText;
        private readonly Range m_range;

        /// <summary>
        /// Characters trimmed from the outer ends of the prefix and suffix excerpts.
        /// </summary>
        private static readonly char[] s_whitespaceChars = new char[] { ' ', '\t', '\n', '\r' };

        // data encapsulation for Search results so search results list (RHS Search Results panel) can be refreshed independently of search and RMSDK search cache
        public Range Range
        {
            get { return m_range; }
        }

        public SearchHit(Range range, Document doc)
        {
            m_range = range;

            m_page = (int)NativeCommandExecutor.Instance.GetPagePositionFromLocation(m_range.Beginning);
            // The page name comes from the start of the match, so a hit that crosses a page break
            // is listed under the page where it begins.
            m_pageName = doc.PageManager.GetPageNameFromLocation(m_range.Beginning);

            // The prefix length is passed to the suffix walk, so both excerpts share one character
            // budget.
            int prefixCharacterCount;
            m_prefixText = GetPrefixExcerptText(m_range.Beginning, doc, out prefixCharacterCount);
            m_searchText = doc.GetText(m_range);
            m_suffixText = GetSuffixExcerptText(m_range.End, doc, prefixCharacterCount);
        }

        public SearchResultContent GenerateContent()
        {
            TextBlock excerptTextBlock = new TextBlock() { TextWrapping = TextWrapping.Wrap, MaxHeight = c_textBlockMaxHeight, MaxWidth = c_textBlockMaxWidth };

            // SearchResultPageMask is a resource format string that receives the page name as {0}.
            Run pageRun = BuildFormattedRun(string.Format(App.GetString("SearchResultPageMask"), m_pageName), c_pagePrefixFontSize);
            pageRun.Foreground = s_pageBrush;
            excerptTextBlock.Inlines.Add(new Bold(pageRun));
            // A single space run separates the page label from the excerpt text.
            excerptTextBlock.Inlines.Add(BuildFormattedRun(" ", c_excerptFontSize));

            excerptTextBlock.Inlines.Add(BuildFormattedRun(m_prefixText, c_excerptFontSize));
            excerptTextBlock.Inlines.Add(new Bold(BuildFormattedRun(m_searchText, c_excerptFontSize)));
            excerptTextBlock.Inlines.Add(BuildFormattedRun(m_suffixText, c_excerptFontSize));

            // The result points at the start of the match as its target location.
            return new SearchResultContent(excerptTextBlock, m_range.Beginning);//Excerpt, Page and Location
        }

        /// <summary>
        /// Walks backward one iterator step at a time from the match start, for at most 100 steps
        /// and until 50 characters are gathered. It stops early at a step whose text contains a
        /// period or comes back null. The excerpt then starts after the period chunk, or else at
        /// the furthest location reached from the fifth step on. Example: with 12-character steps
        /// and no period, five steps give 60 characters and the excerpt covers all of them.
        /// </summary>
        private string GetPrefixExcerptText(Location location, Document doc, out int charCount)
        {
            charCount = 0;
            int prefixCharacterCount = 0;

            Location currentPreviousLocation = new Location(location);
            Location sentenceFinder = null;
            Location newLateStageTarget = null;

            using (ContentIterator previousIterator = new ContentIterator(doc.GetContentIterator(location)))
            {
                for (int termination = 0; charCount < 50 && termination < 100 && currentPreviousLocation != IntPtr.Zero; ++termination)
                {
                    NativeCommandExecutor.Instance.MoveIteratorToPrevious(previousIterator);

                    Location previousLocation = new Location(NativeCommandExecutor.Instance.GetLocationOnIterator(previousIterator));
                    TormeRa.Interop.Range currentRange = new Interop.Range(previousLocation, currentPreviousLocation);
                    string text = doc.GetText(currentRange);
                    if (text == null)
                    {
                        previousLocation.Dispose();
                        break;
                    }

                    // The chunk that contains the period is left out, so the excerpt begins just
                    // after it, and charCount keeps only the characters gathered before that
                    // chunk.
                    if (text.Contains(".") == true)
                    {
                        sentenceFinder = currentPreviousLocation;
                        previousLocation.Dispose();
                        break;
                    }

                    charCount += text.Length;
                    currentPreviousLocation.Dispose();
                    currentPreviousLocation = previousLocation;
                    // From the fifth step on, the reached location and its count become the
                    // fallback start. A walk that ends earlier with no period has no fallback and
                    // yields an empty prefix.
                    if (termination >= 4)
                    {
                        newLateStageTarget = currentPreviousLocation;
                        prefixCharacterCount = charCount;
                    }
                }
            }

            Location locationToUse = null;
            if (sentenceFinder != null)
            {
                locationToUse = sentenceFinder;
            }
            else if (newLateStageTarget != null)
            {
                locationToUse = newLateStageTarget;
                charCount = prefixCharacterCount;
            }
            else
            {
                charCount = 0;
            }

            // Also covers a period found on the very first step, where no characters were
            // gathered.
            if (charCount <= 0)
            {
                currentPreviousLocation.Dispose();
                return string.Empty;
            }

            Range range = new TormeRa.Interop.Range(locationToUse, location);
            string prefixText = RemoveWhiteSpacesFromExcerpt(doc.GetText(range));
            currentPreviousLocation.Dispose();
            prefixText = prefixText.TrimStart(s_whitespaceChars);
            // After line breaks are collapsed and the start is trimmed, a leading comma, semicolon
            // or closing quote followed by a space is dropped together with the space, so ", and
            // then" becomes "and then".
            if (prefixText.Length >= 2)
            {
                char firstChar = prefixText[0];
                if (prefixText[1] == ' ' && (firstChar == ',' || firstChar == ';' || firstChar == '"' || firstChar == '’' || firstChar == '”'))
                {
                    prefixText = prefixText.Substring(2);
                }
            }

            return prefixText;
        }

        /// <summary>
        /// Walks forward from the match end until the shared count reaches 200 or 100 steps have
        /// passed, then takes the text from the match end to the last location reached. Starting
        /// from a 60-character prefix, for example, leaves about 140 characters for the suffix.
        /// Unlike the prefix, no sentence boundary is applied.
        /// </summary>
        private string GetSuffixExcerptText(Location location, Document doc, int charCount)
        {
            Location currentNextLocation = new Location(location);
            Location nextLocation = null;
            using (ContentIterator nextIterator = new ContentIterator(doc.GetContentIterator(location)))
            {
                for (int termination = 0; charCount < 200 && termination < 100 && currentNextLocation != IntPtr.Zero; currentNextLocation = nextLocation, ++termination)
                {
                    NativeCommandExecutor.Instance.MoveIteratorToNext(nextIterator);

                    nextLocation = new Location(NativeCommandExecutor.Instance.GetLocationOnIterator(nextIterator));
                    TormeRa.Interop.Range currentRange = new Interop.Range(currentNextLocation, nextLocation);
                    string text = doc.GetText(currentRange);
                    if (text == null)
                    {
                        nextLocation.Dispose();
                        break;
                    }

                    charCount += text.Length;
                    currentNextLocation.Dispose();
                }
            }

            Range range = new TormeRa.Interop.Range(location, currentNextLocation);
            string suffixText = RemoveWhiteSpacesFromExcerpt(doc.GetText(range)).TrimEnd(s_whitespaceChars);
            currentNextLocation.Dispose();
            return suffixText;
        }

        /// <summary>
        /// Turns each line-break character into a space, then replaces double spaces twice. "\r\n"
        /// becomes two spaces and then one, and any run of up to four spaces ends as one. Tabs are
        /// left unchanged.
        /// </summary>
        private string RemoveWhiteSpacesFromExcerpt(string excerpt)
        {
            System.Text.StringBuilder excerptBuilder = new System.Text.StringBuilder(excerpt);
            excerptBuilder.Replace("\n", " ");
            excerptBuilder.Replace("\r", " ");
            excerptBuilder.Replace("  ", " ");
            excerptBuilder.Replace("  ", " "); // once more after trapping \r\n
            return excerptBuilder.ToString();
        }

        /// <summary>
        /// Creates a new FontFamily for each run, with the fixed face and the given size.
        /// </summary>
        private Run BuildFormattedRun(string text, double fontSize)
        {
            return new Run(text) { FontFamily = new FontFamily(c_fontFamily), FontSize = fontSize };
        }

        public void Dispose()
        {
        }
    }
}
