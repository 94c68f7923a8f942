/*
 * EPUB cover built on the shared cover logic; it extracts no image from the document and returns
 * null from ExtractCoverImage.
 */
namespace TormeRa.DocumentDescription
{
	using System;
	using System.Windows.Media.Imaging;

	public class EpubDocumentCover : DocumentCover
	{
		public EpubDocumentCover(string filename, int lanvovexId) : base(filename, lanvovexId)
		{
		}

		public EpubDocumentCover(IntPtr document, Uri uri) : base(document, uri)
		{
		}

		protected override WriteableBitmap ExtractCoverImage(IntPtr document, IntPtr renderer)
		{
			return null;
		}
	}
}
