/*
 * Adds an EPUB or PDF file to the library and remembers which item to open. If an identical
 * original is already present, that item is reused. Otherwise the file is added as a new book,
 * with an acquisition type derived from where it came from.
 */
using TormeRa.Infractructure;
using TormeRa.ViewModels;

namespace TormeRa.DocumentDescription
{
    public class DocumentOriginalFile : OriginalFile
    {
        private LibraryItem m_itemToOpen;


        public DocumentOriginalFile(string filename, LibraryViewModel viewModel, bool isTemporaryFile, bool isInternalDownload)
            : base(filename, viewModel, isTemporaryFile, isInternalDownload)
        { }

        public override bool AddOriginalFile()
        {
            if (!FileInfo.Exists)
            {
                return false;
            }

            // case CAT-14101
            m_itemToOpen = ViewModel.IsIdenticalOriginalFilePresent(FileInfo);
            // Only a file not yet in the library is added, so adding the same file twice still
            // leaves one entry.
            if (m_itemToOpen == null)
            {
                AcquisitionMethodType acquisitionMethodType = AcquisitionMethodType.Sideload;
                if (IsTemporaryFile)
                {
                    // Temporary files came from a download and count as Store when internal and
                    // Web otherwise; files from disk stay Sideload.
                    acquisitionMethodType = IsInternalDownload ? AcquisitionMethodType.Store : AcquisitionMethodType.Web;
                }

                m_itemToOpen = ViewModel.AddNewBook(FileInfo, acquisitionMethodType, IsTemporaryFile);
            }

            // Reports success even if AddNewBook returns null; OpenOriginalFile then does nothing.
            return true;
        }

        public override void OpenOriginalFile()
        {
            if (m_itemToOpen != null)
            {
                OpenFile(m_itemToOpen);
            }
        }
    }
}
