/*
 * Factory for EPUB and PDF originals: it declares both file types with their MIME types and
 * creates a DocumentOriginalFile for each file. It can also give a downloaded file the extension
 * that matches its content type.
 */
using TormeRa.Infractructure;
using TormeRa.ViewModels;

namespace TormeRa.DocumentDescription
{
    public class DocumentOriginalFileFactory : OriginalFileFactory
    {
        private static readonly OriginalFileType[] s_originalFileTypes;

        protected override OriginalFileType[] OriginalFileTypes { get { return s_originalFileTypes; } }

        static DocumentOriginalFileFactory()
        {
            // Order matters, because AddExtension takes the first match: ".epub" is checked before
            // ".pdf".
            s_originalFileTypes = new OriginalFileType[2];
            s_originalFileTypes[0] = new OriginalFileType(".epub", "application/epub+zip");
            s_originalFileTypes[1] = new OriginalFileType(".pdf", "application/pdf");
        }

        public override OriginalFile CreateInstance(string filename, LibraryViewModel viewModel, bool isTemporaryFile,
            bool isInternalDownload)
        {
            return new DocumentOriginalFile(filename, viewModel, isTemporaryFile, isInternalDownload);
        }
        // Make sure the given mimetype is converted to ".epub" or ".pdf" because we don't use any other different doc for now for display
        public override string AddExtension(string filename, string contentType)
        {
            // For example, content type "application/pdf" fails the EPUB entry and matches the PDF
            // one, whose AddExtension builds the returned name.
            foreach (OriginalFileType type in s_originalFileTypes)
            {
                if (type.MatchMimeType(contentType))
                {
                    return type.AddExtension(filename);
                }
            }

            // An unknown content type leaves the file name unchanged.
            return filename;
        }
    }
}
