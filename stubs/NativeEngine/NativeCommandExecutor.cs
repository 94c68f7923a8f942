// STAND-IN for the native reading/DRM engine behind NativeCommandExecutor (not rebuilt here):
// documents, locations, text, navigation and rendering. Handles are keys of a table of plain
// objects. A location is a position in a book (page, character offset in the page's text); its
// bookmark and CFI string is "#epubcfi(/6/{2 * (page + 1)}!/4:{offset})". A screen is one page.
// Nothing is laid out: pages render blank (white), there are no links, and the text of a page runs
// down the screen, its offsets in proportion to the height (HitTest and a range's boxes).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using TormeRa.Infractructure;

namespace TormeRa.Interop
{
    public partial class NativeCommandExecutor
    {
        private const int c_loadIncomplete = 1;
        private const int c_loadComplete = 2;
        private const int c_loadError = 3;
        private const int c_shortBuffer = -2147024774;
        private const string c_passwordError = "W_PDF_STD_SECURITY_PASSWORD";
        private const string c_licenceError = "E_ADEPT_CORE_USER_NOT_ACTIVATED";

        private readonly Dictionary<IntPtr, object> m_objects = new Dictionary<IntPtr, object>();
        private long m_lastHandle;

        public static NativeCommandExecutor Instance { get; } = new NativeCommandExecutor();

        private class Position
        {
            public readonly Book Book;
            public int Page;
            public int Offset;
            public int References = 1;

            public Position(Book book, int page, int offset)
            {
                Book = book;
                Page = page;
                Offset = offset;
            }
        }

        private class Renderer
        {
            public Book Book;
            public int Page;
            public Size Viewport;
            public double FontSize = 16;
            public int LastHighlight;
            public readonly Dictionary<int, Highlight> Highlights = new Dictionary<int, Highlight>();
        }

        private class Highlight
        {
            public Position Beginning;
            public Position End;
            public System.Drawing.Color Color;
        }

        #region handles

        private IntPtr Add(object target)
        {
            lock (m_objects)
            {
                var handle = new IntPtr(++m_lastHandle);
                m_objects.Add(handle, target);
                return handle;
            }
        }

        private T Get<T>(IntPtr handle) where T : class
        {
            lock (m_objects)
            {
                object target;
                if (m_objects.TryGetValue(handle, out target) && target is T)
                {
                    return (T)target;
                }
                throw new ArgumentException("Unknown " + typeof(T).Name + " handle " + handle + ".");
            }
        }

        private void Remove(IntPtr handle)
        {
            lock (m_objects)
            {
                m_objects.Remove(handle);
            }
        }

        private static void Fill(StringBuilder sb, string value, int capacity)
        {
            if (value.Length >= capacity)
            {
                throw new COMException("The buffer is too small.", c_shortBuffer);
            }
            sb.Clear().Append(value);
        }

        #endregion

        #region documents

        public IntPtr CreateDocument(string uri, string mimeType, LoadStateCallback loadStateCallback, ErrorCallback loadErrorCallback,
            PasswordRequiredCallback passwordRequiredCallback, ErrorListChangeCallback errorListChangeCallback, out bool exceptionHappened)
        {
            exceptionHappened = false;
            var book = new Book();
            IntPtr document = Add(book);
            loadStateCallback(c_loadIncomplete);

            string error = null;
            try
            {
                // A PDF that wants a password asks for one and is read again with the one given.
                while (!book.Read(new Uri(uri).LocalPath))
                {
                    book.Password = null;
                    passwordRequiredCallback(document);
                    if (book.Password == null)
                    {
                        book.Errors.Add(c_passwordError + " " + uri);
                        errorListChangeCallback(document);
                        loadStateCallback(c_loadError);
                        return document;
                    }
                }
                if (book.IsProtected)
                {
                    error = c_licenceError + " " + uri;
                }
            }
            catch (Exception ex)
            {
                error = (ex is FileNotFoundException || ex is DirectoryNotFoundException ? "E_IO_FILE_NOT_FOUND " : "E_IO_BAD_FILE ") + uri;
            }

            if (error != null)
            {
                book.Errors.Add(error);
                IntPtr errorPtr = Marshal.StringToHGlobalAnsi(error);
                try
                {
                    loadErrorCallback(errorPtr, document);
                }
                finally
                {
                    Marshal.FreeHGlobal(errorPtr);
                }
                loadStateCallback(c_loadError);
                return document;
            }

            loadStateCallback(c_loadComplete);
            return document;
        }

        public void DisposeDocument(IntPtr nativeDocument)
        {
            Remove(nativeDocument);
        }

        /// <summary>
        /// The password the next read of the document tries; null gives the load up.
        /// </summary>
        public void SetDocumentPassword(IntPtr document, string password)
        {
            Get<Book>(document).Password = password;
        }

        public void UpdateErrorList(IntPtr document)
        {
        }

        public int GetNumErrors(IntPtr document)
        {
            return Get<Book>(document).Errors.Count;
        }

        public int GetErrorAtSize(IntPtr document, int i)
        {
            return Get<Book>(document).Errors[i].Length;
        }

        public void GetErrorAt(IntPtr document, int i, StringBuilder errorMsg, int capacity)
        {
            Fill(errorMsg, Get<Book>(document).Errors[i], capacity);
        }

        public int GetMetadataSize(IntPtr document, string metadataName)
        {
            string value;
            return Get<Book>(document).Metadata.TryGetValue(metadataName, out value) ? value.Length : 0;
        }

        public void GetMetadata(IntPtr document, string metadataName, StringBuilder builder, int capacity)
        {
            string value;
            Get<Book>(document).Metadata.TryGetValue(metadataName, out value);
            Fill(builder, value ?? string.Empty, capacity);
        }

        public long GetPageCount(IntPtr document)
        {
            return Get<Book>(document).Pages.Count;
        }

        public int GetPageNameSize(IntPtr nativeDoc, int i)
        {
            return (i + 1).ToString().Length;
        }

        public void GetPageName(IntPtr nativeDoc, int i, StringBuilder pageInfoSb, int capacity)
        {
            Fill(pageInfoSb, (i + 1).ToString(), capacity);
        }

        public bool IsSpineRightToLeft(IntPtr doc)
        {
            return Get<Book>(doc).IsRightToLeft;
        }

        public void ExecuteNativeTask(Func<object, object> task, object argument, Action<object> callback)
        {
            new TaskContext(task, argument, callback).ExecuteTask();
        }

        /// <summary>
        /// The stand-in sets no timers.
        /// </summary>
        public void FireTimer()
        {
        }

        #endregion

        #region table of contents

        public IntPtr GetTOCRoot(IntPtr doc)
        {
            return Add(Get<Book>(doc).Toc);
        }

        public int GetTOCItemChildrenCount(IntPtr tocRoot)
        {
            return Get<TocEntry>(tocRoot).Children.Count;
        }

        public IntPtr GetTOCChildAtIndex(IntPtr tocRoot, int idx)
        {
            return Add(Get<TocEntry>(tocRoot).Children[idx]);
        }

        public int GetTOCTitleSize(IntPtr tocItem)
        {
            return Get<TocEntry>(tocItem).Title.Length;
        }

        public void GetTOCTitle(IntPtr depthChild, StringBuilder sb, int capacity)
        {
            Fill(sb, Get<TocEntry>(depthChild).Title, capacity);
        }

        public IntPtr GetTOCLocation(IntPtr tocItem)
        {
            TocEntry entry = Get<TocEntry>(tocItem);
            return entry.Page < 0 ? IntPtr.Zero : Add(new Position(entry.Book, entry.Page, 0));
        }

        public void DisposeTOCItem(IntPtr depthChild)
        {
            Remove(depthChild);
        }

        #endregion

        #region locations

        private Location NewLocation(Book book, int page, int offset)
        {
            return new Location(Add(new Position(book, page, offset)));
        }

        private static string Cfi(Position position)
        {
            return "#epubcfi(/6/" + 2 * (position.Page + 1) + "!/4:" + position.Offset + ")";
        }

        /// <summary>
        /// Reads a bookmark or CFI: the spine step gives the page, the last character offset the
        /// offset in it. Null when the string is no CFI.
        /// </summary>
        private static Position ParseCfi(Book book, string bookmark)
        {
            string cfi = bookmark.Trim();
            if (cfi.StartsWith("#epubcfi(") && cfi.EndsWith(")"))
            {
                cfi = cfi.Substring(9, cfi.Length - 10);
            }

            List<EpubNode> nodes;
            try
            {
                nodes = new EpubCfi(cfi).getNodes();
            }
            catch (FormatException)
            {
                return null;
            }
            if (nodes.Count < 2)
            {
                return null;
            }

            int page = Math.Min(Math.Max(nodes[1].getElement() / 2 - 1, 0), book.Pages.Count - 1);
            int offset = Math.Min(Math.Max(nodes[nodes.Count - 1].getCharacterOffset(), 0), book.Pages[page].Length);
            return new Position(book, page, offset);
        }

        public Location GetBeginning(IntPtr doc)
        {
            return NewLocation(Get<Book>(doc), 0, 0);
        }

        public Location GetEnd(IntPtr doc)
        {
            Book book = Get<Book>(doc);
            return NewLocation(book, book.Pages.Count - 1, book.Pages[book.Pages.Count - 1].Length);
        }

        public Location GetLocationFromBookmark(IntPtr nativeDoc, string bookmark)
        {
            Position position = ParseCfi(Get<Book>(nativeDoc), bookmark);
            return position == null ? null : new Location(Add(position));
        }

        public void GetBookmarkLocation(IntPtr location, StringBuilder sb, int capacity)
        {
            Fill(sb, Cfi(Get<Position>(location)), capacity);
        }

        public void GetCfiLocation(IntPtr location, StringBuilder sb, int capacity)
        {
            Fill(sb, Cfi(Get<Position>(location)), capacity);
        }

        public void GetLocationFromPage(IntPtr nativeDoc, double page, StringBuilder locationInTextSb)
        {
            Book book = Get<Book>(nativeDoc);
            int index = Math.Min(Math.Max((int)page, 0), book.Pages.Count - 1);
            int offset = (int)((page - index) * book.Pages[index].Length);
            Fill(locationInTextSb, Cfi(new Position(book, index, offset)), locationInTextSb.Capacity);
        }

        /// <summary>
        /// The page index plus the part of the page's text before the location.
        /// </summary>
        public double GetPagePositionFromLocation(IntPtr location)
        {
            Position position = Get<Position>(location);
            int length = position.Book.Pages[position.Page].Length;
            return position.Page + (length > 0 ? (double)position.Offset / length : 0);
        }

        public int CompareLocations(IntPtr locationX, IntPtr locationY)
        {
            Position x = Get<Position>(locationX);
            Position y = Get<Position>(locationY);
            return x.Page != y.Page ? x.Page.CompareTo(y.Page) : x.Offset.CompareTo(y.Offset);
        }

        public void AddRefLocation(IntPtr location)
        {
            if (location != IntPtr.Zero)
            {
                Get<Position>(location).References++;
            }
        }

        public void ReleaseLocation(IntPtr location)
        {
            if (--Get<Position>(location).References == 0)
            {
                Remove(location);
            }
        }

        #endregion

        #region text

        private static string TextBetween(Position beginning, Position end)
        {
            var text = new StringBuilder();
            for (int page = beginning.Page; page <= end.Page; page++)
            {
                string pageText = beginning.Book.Pages[page];
                int from = page == beginning.Page ? beginning.Offset : 0;
                int to = page == end.Page ? end.Offset : pageText.Length;
                if (to > from)
                {
                    text.Append(pageText, from, to - from);
                }
            }
            return text.ToString();
        }

        public int GetTextSize(IntPtr doc, IntPtr beginning, IntPtr end)
        {
            return TextBetween(Get<Position>(beginning), Get<Position>(end)).Length;
        }

        public void GetText(IntPtr doc, IntPtr beginning, IntPtr end, StringBuilder sb, int capacity)
        {
            Fill(sb, TextBetween(Get<Position>(beginning), Get<Position>(end)), capacity);
        }

        internal bool FindText(IntPtr doc, IntPtr beginning, IntPtr end, SearchFlags flags, string text, out Range range)
        {
            Position from = Get<Position>(beginning);
            Position to = Get<Position>(end);
            var comparison = (flags & SearchFlags.MatchCase) != 0 ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

            for (int page = from.Page; page <= to.Page && !string.IsNullOrEmpty(text); page++)
            {
                string pageText = from.Book.Pages[page];
                int start = page == from.Page ? from.Offset : 0;
                int stop = page == to.Page ? to.Offset : pageText.Length;
                int found = stop - start >= text.Length ? pageText.IndexOf(text, start, stop - start, comparison) : -1;
                if (found >= 0)
                {
                    range = new Range(NewLocation(from.Book, page, found), NewLocation(from.Book, page, found + text.Length));
                    return true;
                }
            }

            range = null;
            return false;
        }

        /// <summary>
        /// The content iterator stops where a word starts or ends.
        /// </summary>
        private static bool IsStop(string text, int offset)
        {
            return offset == 0 || offset == text.Length || char.IsWhiteSpace(text[offset - 1]) != char.IsWhiteSpace(text[offset]);
        }

        public IntPtr GetContentIterator(IntPtr doc, IntPtr location)
        {
            Position position = Get<Position>(location);
            return Add(new Position(position.Book, position.Page, position.Offset));
        }

        public void MoveIteratorToNext(IntPtr iterator)
        {
            Position it = Get<Position>(iterator);
            do
            {
                if (it.Offset < it.Book.Pages[it.Page].Length)
                {
                    it.Offset++;
                }
                else if (it.Page < it.Book.Pages.Count - 1)
                {
                    it.Page++;
                    it.Offset = 0;
                }
                else
                {
                    return;
                }
            }
            while (it.Offset == 0 || !IsStop(it.Book.Pages[it.Page], it.Offset));
        }

        public void MoveIteratorToPrevious(IntPtr iterator)
        {
            Position it = Get<Position>(iterator);
            do
            {
                if (it.Offset > 0)
                {
                    it.Offset--;
                }
                else if (it.Page > 0)
                {
                    it.Page--;
                    it.Offset = it.Book.Pages[it.Page].Length;
                }
                else
                {
                    return;
                }
            }
            while (it.Offset == it.Book.Pages[it.Page].Length || !IsStop(it.Book.Pages[it.Page], it.Offset));
        }

        public IntPtr GetLocationOnIterator(IntPtr iterator)
        {
            Position it = Get<Position>(iterator);
            return Add(new Position(it.Book, it.Page, it.Offset));
        }

        public void ReleaseContentIterator(IntPtr iterator)
        {
            Remove(iterator);
        }

        #endregion

        #region renderer and navigation

        public IntPtr CreateRenderer(IntPtr doc, RequestRepaint requestRepaint, ReportNavigation reportNavigation)
        {
            return Add(new Renderer { Book = Get<Book>(doc) });
        }

        public void DisposeRenderer(IntPtr renderer)
        {
            Remove(renderer);
        }

        public NaturalSize GetNaturalSize(IntPtr renderer)
        {
            Renderer r = Get<Renderer>(renderer);
            bool followsViewport = r.Book.IsReflowable && r.Viewport.Width > 0 && r.Viewport.Height > 0;
            return new NaturalSize { Size = followsViewport ? r.Viewport : r.Book.PageSize };
        }

        public void SetViewport(IntPtr renderer, double width, double height)
        {
            Get<Renderer>(renderer).Viewport = new Size(width, height);
        }

        /// <summary>
        /// Scale, margins and page numbers change nothing on a blank page.
        /// </summary>
        public void SetScale(IntPtr renderer, double value)
        {
        }

        public void SetMargins(IntPtr renderer, int left, int top, int right, int bottom)
        {
        }

        public void ShowPageNumbers(IntPtr renderer, bool show)
        {
        }

        public double GetDefaultFontSize(IntPtr renderer)
        {
            return Get<Renderer>(renderer).FontSize;
        }

        public void SetDefaultFontSize(IntPtr renderer, double fontSize)
        {
            Get<Renderer>(renderer).FontSize = fontSize;
        }

        /// <summary>
        /// Fills the requested part of a 32-bit surface, width pixels a row, with white.
        /// </summary>
        public void RenderSurface(IntPtr renderer, int xMin, int yMin, int xMax, int yMax, int width, SurfaceCheckout surfaceCheckout, SurfaceCheckin surfaceCheckin)
        {
            IntPtr surface = surfaceCheckout(xMin, yMin, xMax, yMax);
            try
            {
                var row = new byte[Math.Max(xMax - xMin, 0) * 4];
                for (int i = 0; i < row.Length; i++)
                {
                    row[i] = 0xFF;
                }
                for (int y = yMin; y < yMax; y++)
                {
                    Marshal.Copy(row, 0, surface + (y * width + xMin) * 4, row.Length);
                }
            }
            finally
            {
                surfaceCheckin();
            }
        }

        public Location GetCurrentLocation(IntPtr renderer)
        {
            Renderer r = Get<Renderer>(renderer);
            return NewLocation(r.Book, r.Page, 0);
        }

        public double GetCurrentPagePosition(IntPtr renderer)
        {
            return Get<Renderer>(renderer).Page;
        }

        public Location GetScreenBeginning(IntPtr renderer)
        {
            return GetCurrentLocation(renderer);
        }

        public Location GetScreenEnd(IntPtr renderer)
        {
            Renderer r = Get<Renderer>(renderer);
            return NewLocation(r.Book, r.Page, r.Book.Pages[r.Page].Length);
        }

        public void NavigateToLocation(IntPtr renderer, IntPtr location)
        {
            Get<Renderer>(renderer).Page = Get<Position>(location).Page;
        }

        public void NavigateToPagePosition(IntPtr nativeDoc, IntPtr renderer, double page)
        {
            Renderer r = Get<Renderer>(renderer);
            r.Page = Math.Min(Math.Max((int)page, 0), r.Book.Pages.Count - 1);
        }

        public bool NextScreen(IntPtr renderer)
        {
            Renderer r = Get<Renderer>(renderer);
            if (r.Page >= r.Book.Pages.Count - 1)
            {
                return false;
            }
            r.Page++;
            return true;
        }

        public bool PreviousScreen(IntPtr renderer)
        {
            Renderer r = Get<Renderer>(renderer);
            if (r.Page <= 0)
            {
                return false;
            }
            r.Page--;
            return true;
        }

        #endregion

        #region highlights, boxes, links and mouse

        /// <summary>
        /// The highlight is kept under the range's index; a range without one gets one below zero,
        /// apart from the indexes the program gives (0 and up).
        /// </summary>
        public void AddHighlight(IntPtr renderer, Range range)
        {
            Renderer r = Get<Renderer>(renderer);
            Position beginning = Get<Position>(range.Beginning);
            Position end = Get<Position>(range.End);
            if (!range.IsFull)
            {
                range.Index = --r.LastHighlight;
            }
            r.Highlights[range.Index] = new Highlight
            {
                Beginning = new Position(beginning.Book, beginning.Page, beginning.Offset),
                End = new Position(end.Book, end.Page, end.Offset)
            };
        }

        public void SetHighlightColor(IntPtr renderer, Range range, System.Drawing.Color color)
        {
            Get<Renderer>(renderer).Highlights[range.Index].Color = color;
        }

        public void RemoveHighlight(IntPtr renderer, Range range)
        {
            if (range.IsFull)
            {
                Get<Renderer>(renderer).Highlights.Remove(range.Index);
            }
        }

        public void NavigateToHighlight(IntPtr renderer, Range range)
        {
            Renderer r = Get<Renderer>(renderer);
            r.Page = r.Highlights[range.Index].Beginning.Page;
        }

        /// <summary>
        /// The range's part on the current page is one box across the screen, between the heights
        /// that HitTest maps to its first and last offsets.
        /// </summary>
        public IntPtr GetRangeInfo(IntPtr renderer, IntPtr beginning, IntPtr end)
        {
            Renderer r = Get<Renderer>(renderer);
            Position from = Get<Position>(beginning);
            Position to = Get<Position>(end);
            if (r.Page < from.Page || r.Page > to.Page)
            {
                return Add(new RECT[0]);
            }

            int length = r.Book.Pages[r.Page].Length;
            Func<int, double> height = offset => length > 0 ? offset * r.Viewport.Height / length : 0;
            return Add(new[]
            {
                new RECT
                {
                    left = 0,
                    top = (int)Math.Floor(height(r.Page == from.Page ? from.Offset : 0)),
                    right = (int)r.Viewport.Width,
                    bottom = (int)Math.Ceiling(height(r.Page == to.Page ? to.Offset : length))
                }
            });
        }

        public int GetBoxNum(IntPtr rangeInfo)
        {
            return Get<RECT[]>(rangeInfo).Length;
        }

        public RECT? GetBox(IntPtr rangeInfo, int index)
        {
            RECT[] boxes = Get<RECT[]>(rangeInfo);
            return index < boxes.Length ? boxes[index] : (RECT?)null;
        }

        public void ReleaseRangeInfo(IntPtr rangeInfo)
        {
            Remove(rangeInfo);
        }

        /// <summary>
        /// Nothing is laid out: a point hits the current page's text in proportion to its height on the screen.
        /// </summary>
        public Location HitTest(IntPtr renderer, double x, double y)
        {
            Renderer r = Get<Renderer>(renderer);
            int length = r.Book.Pages[r.Page].Length;
            double fraction = r.Viewport.Height > 0 ? Math.Min(Math.Max(y / r.Viewport.Height, 0), 1) : 0;
            return NewLocation(r.Book, r.Page, (int)(fraction * length));
        }

        public int GetLinkCount(IntPtr renderer)
        {
            return 0;
        }

        public IntPtr GetLinkStart(IntPtr renderer, int linkIndex)
        {
            throw new ArgumentOutOfRangeException(nameof(linkIndex), "The page has no links.");
        }

        public IntPtr GetLinkEnd(IntPtr renderer, int linkIndex)
        {
            throw new ArgumentOutOfRangeException(nameof(linkIndex), "The page has no links.");
        }

        public IntPtr CreateMouseEvent(MouseButton button, MouseAction action, int modifiers, int x, int y)
        {
            return Add(new Point(x, y));
        }

        /// <summary>
        /// No link lies under any point, so an event changes nothing.
        /// </summary>
        public void HandleEvent(IntPtr renderer, IntPtr eventPtr)
        {
            Remove(eventPtr);
        }

        /// <summary>
        /// The renderer stands for its last mouse location, which holds no link.
        /// </summary>
        public IntPtr GetLastMouseLocationInfo(IntPtr renderer)
        {
            return renderer;
        }

        public int GetLinkUrlSize(IntPtr lastMouseInfo)
        {
            return 0;
        }

        public void GetLinkUrl(IntPtr lastMouseInfo, StringBuilder linkUrl, int capacity)
        {
            Fill(linkUrl, string.Empty, capacity);
        }

        #endregion
    }
}
