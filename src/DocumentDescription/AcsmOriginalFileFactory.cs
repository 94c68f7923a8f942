/*
 * Factory for ACSM originals: it declares the single ".acsm" file type with its MIME type and
 * creates an AcsmOriginalFile for each file handed to it.
 */
using TormeRa.ViewModels;

namespace TormeRa.DocumentDescription
{
    public class AcsmOriginalFileFactory : OriginalFileFactory
    {
        private static readonly OriginalFileType[] s_originalFileTypes;

        protected override OriginalFileType[] OriginalFileTypes { get { return s_originalFileTypes; } }

        /// <summary>
        /// The type table is built once per process and shared by every instance through
        /// OriginalFileTypes.
        /// </summary>
        static AcsmOriginalFileFactory()
        {
            s_originalFileTypes = new OriginalFileType[1];
            s_originalFileTypes[0] = new OriginalFileType(".acsm", "application/vnd.adobe.adept+xml");
        }

        public override OriginalFile CreateInstance(string filename, LibraryViewModel viewModel, bool isTemporaryFile,
            bool isInternalDownload)
        {
            return new AcsmOriginalFile(filename, viewModel, isTemporaryFile, isInternalDownload);
        }
    }
}
