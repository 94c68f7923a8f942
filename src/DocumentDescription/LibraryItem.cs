/*
 * Abstract base for library entries that exposes metadata, the type characteristics fixed at
 * construction, and the loan expiry. CreateNewInstance opens a file through the native loader and
 * returns either a loaded item that takes the native handle or an unloaded item carrying the load
 * result. IsMatchSearch filters items by text.
 */
namespace TormeRa.DocumentDescription
{
	using System;
	using System.Globalization;
	using System.IO;
	using System.Windows.Media;
	using TormeRa.Infractructure;
	using TormeRa.Interop;
	using TormeRa.ViewModels;
	using NLog;

	public abstract class LibraryItem : DocumentFile
	{
		private readonly DocumentTypeCharacteristics m_typeCharacteristics;

		public abstract String Name { get; }
		public abstract ImageSource CoverImage { get; }
		public abstract String Author { get; }
		public abstract String Publisher { get; }
		public abstract String Isbn { get; }
		public abstract String Description { get; }
		public abstract DateTime AddDate { get; }

		public abstract String OriginalFilename { get; }
		public abstract DateTime? OriginalTimestamp { get; }
		public abstract DateTime? LoanExpirationDate { get; }
		public abstract string GetLoanExpirationTime(bool shortForm);

		public DocumentTypeCharacteristics TypeCharacteristics => this.m_typeCharacteristics;

		public LibraryItem(string filename)
		{
			this.m_typeCharacteristics = DocumentTypeCharacteristics.GetInstance(filename);
		}

		public LibraryItem(DocumentTypeCharacteristics characteristics)
		{
			this.m_typeCharacteristics = characteristics;
		}

		private static Logger log = NLog.LogManager.GetCurrentClassLogger();
		public static LibraryItem CreateNewInstance(Uri uri, FileInfo fileInfo, AcquisitionMethodType acquisitionMethod)
		{
			log.Info("CreateNewInstance - uri:{0} file:{1} acquisitionMethod:{2}", uri, fileInfo.FullName, acquisitionMethod);
			IntPtr nativeDocument = IntPtr.Zero;
			// The type is chosen from the URI's local path, and its MIME type is handed to the
			// loader.
			var typeCharacteristics = DocumentTypeCharacteristics.GetInstance(uri.LocalPath);
			try
			{
				var loader = new DocumentLoader(uri.ToString(),
					typeCharacteristics.GetMimeType(),
					true);
				nativeDocument = loader.Load();
				// A zero handle means the loader did not open the document, and its Result, which
				// records why, goes into the unloaded item.
				if (nativeDocument == IntPtr.Zero)
				{
					log.Debug("  Returning new UnloadedDocumentLibraryItem due to null result from DocumentLoader.Load()");
					return new UnloadedDocumentLibraryItem(uri, fileInfo, typeCharacteristics, loader.Result, acquisitionMethod);
				}
				log.Debug("  Returning new DocumentLibraryItem");
				// On success the new item takes the native handle and the password the loader
				// used.
				return new DocumentLibraryItem(nativeDocument, uri, fileInfo, typeCharacteristics, loader.Password);
			}
			catch (Exception e)
			{
				log.Error(e, "Exception while trying to open document file.");
				// The native handle is released only if loading got that far, and the failure
				// becomes an unloaded item with LoadError instead of an exception.
				if (nativeDocument != IntPtr.Zero)
				{
					log.Debug("  Disposing of document object");
					NativeCommandExecutor.Instance.DisposeDocument(nativeDocument);
				}
				log.Warn("  Returning new UnloadedDocumentLibraryItem due to exception");
				return new UnloadedDocumentLibraryItem(uri, fileInfo, typeCharacteristics, DocLoadResult.LoadError, acquisitionMethod);
			}
		}

		/// <summary>
		/// Returns a new instance that wraps this one. Meant as a way to identify items from a ListBox.
		/// </summary>
		public DocumentListBoxItem CreateListBoxItem(bool deleteModeOn)
		{
			return new DocumentListBoxItem(this, deleteModeOn);
		}
		
		/// <summary>
		/// Returns true if this document matches the search term in either its Name, Author, Publisher, ISBN or Description.
		/// </summary>
		public bool IsMatchSearch(string searchTerm)
		{
			// Checks Name, Author, Publisher, Isbn and Description in turn as case-insensitive
			// substrings under the current UI culture; null fields count as empty, and an empty
			// term matches every item, since IndexOf returns 0 for it.
			if (CultureInfo.CurrentUICulture.CompareInfo.IndexOf(this.Name ?? "", searchTerm, CompareOptions.IgnoreCase) < 0)
			{
				if (CultureInfo.CurrentUICulture.CompareInfo.IndexOf(this.Author ?? "", searchTerm, CompareOptions.IgnoreCase) < 0)
				{
					if (CultureInfo.CurrentUICulture.CompareInfo.IndexOf(this.Publisher ?? "", searchTerm, CompareOptions.IgnoreCase) < 0)
					{
						if (CultureInfo.CurrentUICulture.CompareInfo.IndexOf(this.Isbn ?? "", searchTerm, CompareOptions.IgnoreCase) < 0)
						{
							if (CultureInfo.CurrentUICulture.CompareInfo.IndexOf(this.Description ?? "", searchTerm, CompareOptions.IgnoreCase) < 0)
							{
								return false;
							}
						}
					}
				}
			}
			return true;
		}

	}
}
