/*
 * Base for factories that create original-file objects: subclasses list the file types they
 * handle, and a file name or content type matches when any listed type matches.
 */
namespace TormeRa.DocumentDescription
{
	using TormeRa.ViewModels;
	using System.Linq;

	public abstract class OriginalFileFactory
	{
		protected abstract OriginalFileType[] OriginalFileTypes { get; }

		public abstract OriginalFile CreateInstance(string filename, LibraryViewModel viewModel, bool isTemporaryFile, bool isInternalDownload);

		public bool MatchExtension(string filename)
		{
			return this.OriginalFileTypes.Any(t => t.MatchExtension(filename));
		}

		public bool MatchMimeType(string contentType)
		{
			return this.OriginalFileTypes.Any(t => t.MatchMimeType(contentType));
		}

		/// <summary>
		/// By default the name is left unchanged; subclasses may append an extension based on
		/// contentType.
		/// </summary>
		public virtual string AddExtension(string filename, string contentType)
		{
			return filename;
		}
	}
}
