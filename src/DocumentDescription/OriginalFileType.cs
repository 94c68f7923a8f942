/*
 * One extension and MIME type pair, used to recognize files and to complete their names.
 */
namespace TormeRa.DocumentDescription
{
	using System;

	public class OriginalFileType
	{
		private readonly string m_extension;
		private readonly string m_mimeType;

		public OriginalFileType(string extension, string mimeType)
		{
			this.m_extension = extension;
			this.m_mimeType = mimeType;
		}

		public bool MatchExtension(string filename)
		{
			return filename.EndsWith(this.m_extension, StringComparison.InvariantCultureIgnoreCase);
		}

		public bool MatchMimeType(string contentType)
		{
			// Case-sensitive prefix match, so a content type with parameters after the MIME type
			// still matches.
			return contentType.StartsWith(this.m_mimeType);
		}

		public string AddExtension(string filename)
		{
			// Appends the extension only when it is missing, ignoring case: with .epub, book
			// becomes book.epub and BOOK.EPUB stays as it is.
			if (filename.EndsWith(m_extension, StringComparison.InvariantCultureIgnoreCase))
			{
				return filename;
			}
			return filename + this.m_extension;
		}
	}
}
