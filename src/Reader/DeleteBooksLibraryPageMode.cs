/*
 * Answers the library page's per-command questions while the page is in delete mode. Item
 * selection, double-click and right-click are turned off. Commands that lead away from the library
 * first take the page out of delete mode and then answer true, and the rest answer true while
 * delete mode stays on.
 */
using TormeRa.Pages;

namespace TormeRa.Reader
{
    // These are commands for when the library is in delete mode.
    public class DeleteBooksLibraryPageMode : LibraryPageMode
    {
        public override bool IsItemListSelectable
        {
            get { return false; }
        }

        public DeleteBooksLibraryPageMode(ILibraryPage libraryPage)
            : base(libraryPage)
        {
        }

        /// <summary>
        /// ExitDeleteMode is called before answering true, so the page has already left delete mode
        /// when the caller receives the answer.
        /// </summary>
        public override bool ShouldProcessOpenAscmFileCommand()
        {
            m_libraryPage.ExitDeleteMode();
            return true;
        }

        public override bool ShouldProcessAddBookCommand()
        {
            m_libraryPage.ExitDeleteMode();
            return true;
        }

        /// <summary>
        /// Deleting and showing item info answer true without calling ExitDeleteMode, so delete
        /// mode stays on.
        /// </summary>
        public override bool ShouldProcessDeleteBookCommand()
        {
            return true;
        }

        public override bool ShouldProcessShowItemInfoCommand()
        {
            return true;
        }

        public override bool ShouldProcessOnListDoubleClick()
        {
            return false;
        }

        public override bool ShouldProcessOnToggleLibraryViewButtonClick()
        {
            return true;
        }

        public override bool ShouldProcessOnViewThumbnailsClick()
        {
            return true;
        }

        public override bool ShouldProcessOnViewListClick()
        {
            return true;
        }

        public override bool ShouldProcessOnLeftPanelCloseClick()
        {
            return true;
        }

        /// <summary>
        /// Unlike ShouldProcessOnNowReadingBookClick below, this answers true without leaving
        /// delete mode.
        /// </summary>
        public override bool ShouldProcessOnOpenNowReadingClick()
        {
            return true;
        }

        public override bool ShouldProcessOnAppPreferencesClick()
        {
            m_libraryPage.ExitDeleteMode();
            return true;
        }

        public override bool ShouldProcessOnAboutClick()
        {
            m_libraryPage.ExitDeleteMode();
            return true;
        }

        public override bool ShouldProcessOnImportBooksClick()
        {
            m_libraryPage.ExitDeleteMode();
            return true;
        }

        public override bool ShouldProcessOnWebView0Click()
        {
            m_libraryPage.ExitDeleteMode();
            return true;
        }

        public override bool ShouldProcessOnWebView1Click()
        {
            m_libraryPage.ExitDeleteMode();
            return true;
        }

        public override bool ShouldProcessOnNowReadingBookClick()
        {
            m_libraryPage.ExitDeleteMode();
            return true;
        }

        /// <summary>
        /// Right-click on an item is refused, as double-click is, so neither is processed in this
        /// mode.
        /// </summary>
        public override bool ShouldProcessOnItemRightClick()
        {
            return false;
        }
    }
}
