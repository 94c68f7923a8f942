/*
 * Base for library page modes. Each mode answers, per command or click, whether the library page
 * should handle it, and whether the item list is selectable. Subclasses must answer every query.
 * By default GetNextLibraryPageMode returns a new normal mode, so a mode that does not override it
 * hands over to normal behaviour.
 */
using TormeRa.Pages;

namespace TormeRa.Reader
{
    public abstract class LibraryPageMode
    {
        public abstract bool IsItemListSelectable { get; }

        /// <summary>
        /// The page this mode answers for; it is shared with subclasses and passed on to the next
        /// mode.
        /// </summary>
        protected readonly ILibraryPage m_libraryPage;

        public abstract bool ShouldProcessOpenAscmFileCommand();
        public abstract bool ShouldProcessAddBookCommand();
        public abstract bool ShouldProcessDeleteBookCommand();
        public abstract bool ShouldProcessShowItemInfoCommand();
        public abstract bool ShouldProcessOnViewThumbnailsClick();
        public abstract bool ShouldProcessOnViewListClick();
        public abstract bool ShouldProcessOnListDoubleClick();

        public abstract bool ShouldProcessOnToggleLibraryViewButtonClick();
        public abstract bool ShouldProcessOnLeftPanelCloseClick();
        public abstract bool ShouldProcessOnOpenNowReadingClick();
        public abstract bool ShouldProcessOnAppPreferencesClick();
        public abstract bool ShouldProcessOnImportBooksClick();
        public abstract bool ShouldProcessOnWebView0Click();
        public abstract bool ShouldProcessOnWebView1Click();
        public abstract bool ShouldProcessOnNowReadingBookClick();
        public abstract bool ShouldProcessOnAboutClick();
        public abstract bool ShouldProcessOnItemRightClick();

        public LibraryPageMode(ILibraryPage libraryPage)
        {
            m_libraryPage = libraryPage;
        }

        public virtual LibraryPageMode GetNextLibraryPageMode()
        {
            return new NormalLibraryPageMode(m_libraryPage);
        }
    }
}
