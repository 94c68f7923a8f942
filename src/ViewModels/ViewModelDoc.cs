using TormeRa.DocumentDescription;
using TormeRa.Interop;

namespace TormeRa.ViewModels
{
    /// <summary>
    /// Base of a view model bound to one document: answers locations and page names from it.
    /// </summary>
    public abstract class ViewModelDoc : ViewModelBase
    {
        protected ViewModelDoc(Document doc, ViewModelLocator locator)
            : base(locator)
        {
            Document = doc;
        }

        public Document Document { get; }

        public Location GetLocationFromBookmark(string bookmark)
        {
            return Document.GetLocationFromBookmark(bookmark);
        }

        public double GetPageNumberFromBookmark(string bookmark)
        {
            return Document.GetPageNumberFromBookmark(bookmark);
        }

        public string GetPageName(double pageNumber)
        {
            return Document.PageManager.GetPageName(pageNumber);
        }
    }
}
