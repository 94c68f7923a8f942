/*
 * Snapshot of the reader's position, its bookmark and human-readable page number, taken when the
 * object is built so later navigation does not change it.
 */
namespace TormeRa.DocumentDescription
{
    public class BackPage
    {
        private readonly string m_bookmark;
        private readonly int m_pageNumber;

        public string Bookmark { get { return m_bookmark; } }
        public int PageNumber { get { return m_pageNumber; } }

        public BackPage(DocumentPageManager documentPageManager)
        {
            m_bookmark = documentPageManager.CurrentBookmark;
            m_pageNumber = documentPageManager.CurrentHumanReadablePage;
        }
    }
}
