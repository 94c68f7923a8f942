using TormeRa.Pages;

namespace TormeRa.Reader
{
    public class NormalLibraryPageMode
        : LibraryPageMode
    {
        public override bool IsItemListSelectable
        {
            get { return true; }
        }

        public NormalLibraryPageMode(ILibraryPage libraryPage)
            : base(libraryPage)
        {
        }

        public override bool ShouldProcessOpenAscmFileCommand()
        {
            return true; // Process as normal
        }

        public override bool ShouldProcessAddBookCommand()
        {
            return true; // Process as normal
        }

        public override bool ShouldProcessDeleteBookCommand()
        {
            return true; // Process as normal
        }

        public override bool ShouldProcessShowItemInfoCommand()
        {
            return true; // Process as normal
        }

        public override bool ShouldProcessOnListDoubleClick()
        {
            return true; // Process as normal
        }

        public override bool ShouldProcessOnToggleLibraryViewButtonClick()
        {
            return true; // Process as normal
        }

        public override bool ShouldProcessOnViewThumbnailsClick()
        {
            return true; // Process as normal
        }

        public override bool ShouldProcessOnViewListClick()
        {
            return true; // Process as normal
        }

        public override bool ShouldProcessOnLeftPanelCloseClick()
        {
            return true; // Process as normal
        }

        public override bool ShouldProcessOnOpenNowReadingClick()
        {
            return true; // Process as normal
        }

        public override bool ShouldProcessOnAppPreferencesClick()
        {
            return true; // Process as normal
        }

        public override bool ShouldProcessOnWebView0Click()
        {
            return true; // Process as normal
        }

        public override bool ShouldProcessOnWebView1Click()
        {
            return true; // Process as normal
        }

        public override bool ShouldProcessOnImportBooksClick()
        {
            return true; // Process as normal
        }

        public override bool ShouldProcessOnNowReadingBookClick()
        {
            return true; // Process as normal
        }

        public override bool ShouldProcessOnAboutClick()
        {
            return true; // Process as normal
        }

        public override bool ShouldProcessOnItemRightClick()
        {
            return true; // Process as normal
        }
    }
}
