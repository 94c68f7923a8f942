/*
 * A PDF kind of DocumentCover that passes both constructors through to the base class and produces
 * no cover image of its own.
 */
namespace TormeRa.DocumentDescription
{
    using global::TormeRa.Interop;
    using System;
    using System.Windows.Media.Imaging;

    public class PdfDocumentCover : DocumentCover
    {
        public PdfDocumentCover(string filename) : base(filename, 0) { }



        public PdfDocumentCover(IntPtr document, Uri uri) : base(document, uri) { }

        /// <summary>
        /// The document and renderer are ignored, and null is returned for every call.
        /// </summary>
        protected override WriteableBitmap ExtractCoverImage(IntPtr document, IntPtr renderer)
        {
            return null;
        }
    }
}
