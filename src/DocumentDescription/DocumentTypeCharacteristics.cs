using TormeRa.Pages;
using TormeRa.Reader;
using TormeRa.Settings;
using TormeRa.ViewModels;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Input;

namespace TormeRa.DocumentDescription
{
	/// <summary>
	/// Exception thrown when a document reader is passed a filename without an expected extension.
	/// </summary>
	public class InvalidFileTypeException : IOException
	{
		public InvalidFileTypeException(string message)
            : base(message)
		{
		}
	}

	/// <summary>
	/// Base class for non-specific document types
	/// </summary>
	/// <remarks>
	/// Represents characteristics of a generic document type. Subclasses imprint specifics for the type of document.
	/// </remarks>
	public abstract class DocumentTypeCharacteristics
	{
        #region Fields
        static List<DocumentTypeCharacteristics> s_characteristics;

        protected abstract string Extension { get; }
        private readonly string m_mimeType;
        protected abstract string FallbackMimeType { get; }

        /// <summary>
        /// Name of the type of document
        /// </summary>
        public abstract string TypeName { get; }
        #endregion

        /// <summary>
		/// Resets document type characteristics when opening a new document
		/// </summary>
		public abstract void Reset();

        /// <summary>
        /// Configures main window UI
        /// </summary>
        /// <param name="mainWindow"> The main window of the reader.</param>
        public abstract void SetMainWindowControls(IDocumentPage mainWindow);

        /// <summary>
        /// Converts page content to an image that is shown in the reader UI.
        /// </summary>
        /// <param name="viewModel">The reader view model instance of the current reader session.</param>
        /// <param name="mainWindow">The main window of the reader.</param>
        /// <param name="zoomManager">The instance of <see cref="ZoomManager"/> currently in use.</param>
        public abstract void CreateImage(ReaderViewModel viewModel, IDocumentPage mainWindow, ZoomManager zoomManager);

        /// <summary>
        /// Performs image resizing based onn the main window dimensions.
        /// </summary>
        /// <param name="viewModel">The reader view model instance of the current reader session.</param>
        /// <param name="mainWindow">The main window of the reader.</param>
        /// <param name="zoomManager">The instance of <see cref="ZoomManager"/> currently in use.</param>
        public abstract void ResizeImage(ReaderViewModel viewModel, IDocumentPage mainWindow, ZoomManager zoomManager);
		
		/// <summary>
		/// Creates settings object for document type
		/// </summary>
		/// <param name="readerViewModel">View model object to access current page number</param>
		/// /// <param name="documentPage">Document page object that contains document image container dimensions</param>
		public abstract DocumentSettings CreateSettingsObject(ReaderViewModel readerViewModel, IDocumentPage documentPage);
		
		/// <summary>
		/// Performs mouse wheel actions for document type
		/// </summary>
		/// <param name="readerViewModel">View model object to access current page number</param>
		/// /// <param name="documentPage">Document page object that contains ImageContainer object for navigation to the next or previous vertical/horizontal position</param>
		/// <param name="e">MouseWheelEventArgs object to process Delta</param>
		public abstract void ProcessMouseWheel(ReaderViewModel readerViewModel, IDocumentPage documentPage, MouseWheelEventArgs e);
        
        /// <summary>
		/// Creates document cover for document type
		/// </summary>
		/// <param name="document">Pointer to document handle</param>
		/// <param name="uri">URI for the document cover was created</param>
		public abstract DocumentCover CreateDocumentCover(IntPtr document, Uri uri);

        /// <summary>
		/// Creates document cover for document type
		/// </summary>
		/// <param name="filename">File name of the document</param>
		/// <param name="lanvovexId">Lanvovex ID of the document</param>
		public abstract DocumentCover CreateDocumentCover(string filename, int lanvovexId);

		/// <summary>
		/// Creates document type specific  zoomManager object
		/// </summary>
		/// <param name="previousZoomManager"> ZoomManager object for current zoom mode </param>
		public abstract ZoomManager CreateZoomManager(ZoomManager previousZoomManager, Document document, IDocumentPage documentPage);

        /// <summary>
        /// Updates page position for document type
        /// </summary>
        /// <param name="documentPage"> Document page object to turn to the highlighted page</param>
        public abstract void UpdatePagePosition(IDocumentPage documentPage);

        /// <summary>
        /// Move the current position according to the left, right, up, and down cursor key presses
        /// </summary>
        /// <returns>true if the keypress has been handled</returns>
        /// <param name="key">The cursor key that was pressed</param>
        /// <param name="viewModel">The view model for the main document reader page</param>
        public abstract bool ProcessCursorKey(Key key, ReaderViewModel viewModel, IDocumentPage documentPage);

        /// <summary>
        /// Apply any document-class-specific font size settings to the document object
        /// </summary>
        /// <param name="doc">The document object within which the default font size may be changed</param>
        public abstract void ApplyFontSizeSetting(Document doc);

		/// <summary>
		/// Performs scroll up/down button action
		/// </summary>
		/// <param name="readerViewModel">View model object to access current page number</param>
		/// <param name="documentPage">Document page object that contains ImageContainer object for navigation to the next or previous vertical/horizontal position</param>
		/// <param name="isScrollDown">Is scroll down or scroll up button pressed</param>
		public abstract void ProcessScrollButtonPress(ReaderViewModel readerViewModel, IDocumentPage documentPage, bool isScrollDown);

        #region Statics
        /// <summary>
        /// At program startup, look up the Content Type MIME types used to identify the document types we support
        /// </summary>
        static DocumentTypeCharacteristics()
        {
            s_characteristics = new List<DocumentTypeCharacteristics>();
            s_characteristics.Add(new EPubCharacteristics());
            s_characteristics.Add(new PdfCharacteristics());
        }
        
		/// <summary>
		/// Create an optionally specific DocumentTypeCharacteristics object based on the filename given
		/// </summary>
		/// <returns>An instance of a DocumentTypeCharacteristics object</returns>
		/// <remarks>
		/// If the class for a file type doesn't exist, an InvalidFileTypeException will be thrown
		/// </remarks>
		/// <param name="filename">Document filename</param>
		public static DocumentTypeCharacteristics GetInstance(string filename)
		{
			var extension = Path.GetExtension(filename).ToLower();
            foreach (var characteristic in s_characteristics)
            {
                if (extension == characteristic.Extension)
                {
                    characteristic.Reset();
                    return characteristic;
                }
            }

            throw new InvalidFileTypeException(string.Format("A document with the extension '{0}' is not currently supported.", extension));
        }
        #endregion

        /// <summary>
        /// Return whether or not zoom should be allowed for this document type
        /// </summary>
        public virtual bool IsZoomAllowed
        {
            get { return false; }
        }

        /// <summary>
        /// constructor
        /// </summary>
        /// <remarks>
        /// Initialize the <see cref="m_mimeType"/> field
        /// </remarks>
        protected DocumentTypeCharacteristics()
        {
            using (var key = Registry.ClassesRoot.OpenSubKey(Extension))
            {
                var value = key?.GetValue("Content Type");
                m_mimeType = value?.ToString() ?? FallbackMimeType;
            }
        }

        /// <summary>
        /// Return the MIME type identifier for this document type
        /// </summary>
        public string GetMimeType()
        {
            return m_mimeType;
        }

        /// <summary>
        /// Update scroll bar visibility according to document type
        /// </summary>
        public virtual void UpdateScrollBarVisibility(IDocumentPage documentPage)
        {
        }

        /// <summary>
        /// Creates pdf page render if zoom value changed
        /// </summary>
        public virtual void UpdatePageRender(ReaderViewModel viewModel, ZoomManager zoomManager)
        {
            // do nothing in base class
        }
    }
}
