using TormeRa.Pages;
using TormeRa.Reader;
using TormeRa.Settings;
using TormeRa.ViewModels;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace TormeRa.DocumentDescription
{
    /// <summary>
    /// Pdf document characteristics class
    /// </summary>
    public class PdfCharacteristics : DocumentTypeCharacteristics
    {
        #region Fields
        private PageScrollManager m_pageScrollManager;
        #endregion

        #region Properties
        protected override string Extension { get { return ".pdf"; } }

        protected override string FallbackMimeType { get { return "application/pdf"; } }

        /// <summary>
        /// Name of the type of document
        /// </summary>
        public override string TypeName
        {
            get { return App.GetString("PdfTypeName"); }
        }

        /// <summary>
        /// Verifies that zoom can be used to enlarge or shrink the image
        /// </summary>
        public override bool IsZoomAllowed
        {
            get { return true; }
        }
        #endregion

        #region Overrides of DocumentTypeCharacteristics
        /// <summary>
        /// Resets document type characteristics when opening a new document
        /// </summary>
        public override void Reset()
        {
            m_pageScrollManager = new PageScrollManager();
        }

        /// <summary>
        /// Configures main window UI
        /// </summary>
        public override void SetMainWindowControls(IDocumentPage mainWindow)
        {
            mainWindow.ChangeImageContainerMargin(null);
            mainWindow.ShowZoomButtons(true);
            if (UserSettings.Instance.NightModeSetting.Setting)
            {
                mainWindow.SetScrollViewerBackground(Brushes.Black);
            }
            else if (UserSettings.Instance.SepiaModeSetting.Setting)
            {
                mainWindow.SetScrollViewerBackground((Application.Current.Resources["SepiaBrush"] as SolidColorBrush));
            }
            else
            {
                mainWindow.SetScrollViewerBackground(Brushes.White);
            }
        }
        #endregion

        #region Overrides of DocumentTypeCharacteristics

        /// <summary>
        /// Converts page content to an image that is shown in the reader UI.
        /// </summary>
        public override void CreateImage(ReaderViewModel viewModel, IDocumentPage mainWindow, ZoomManager zoomManager)
        {
            zoomManager.InitializeImage();
        }

        /// <summary>
        /// Performs image resizing based onn the main window dimensions.
        /// </summary>
        public override void ResizeImage(ReaderViewModel viewModel, IDocumentPage mainWindow, ZoomManager zoomManager)
        {
            zoomManager.ResizeImage();
        }

        /// <summary>
        /// Creates settings object for document type
        /// </summary>
        /// <param name="readerViewModel">View model object</param>
        /// /// <param name="documentPage">Document page object</param>
        public override DocumentSettings CreateSettingsObject(ReaderViewModel readerViewModel, IDocumentPage documentPage)
        {
            return new PdfSettings(readerViewModel, documentPage);
        }

        /// <summary>
        /// Creates pdf page render if zoom value changed
        /// </summary>
        /// <param name="viewModel">Reader view model</param>
        /// <param name="zoomManager">Zoom manager object that contains information about pdf zoom</param>
        public override void UpdatePageRender(ReaderViewModel viewModel, ZoomManager zoomManager)
        {
            zoomManager.UpdatePageRender();
        }

        /// <summary>
        /// Performs mouse wheel actions for document type
        /// </summary>
        /// <param name="readerViewModel">View model object to access current page number</param>
        /// /// <param name="documentPage">Document page object that contains ImageContainer object for navigation to the next or previous vertical/horizontal position</param>
        /// <param name="e">MouseWheelEventArgs object to process Delta</param>
        public override void ProcessMouseWheel(ReaderViewModel readerViewModel, IDocumentPage documentPage, MouseWheelEventArgs e)
        {
            m_pageScrollManager.ProcessMouseWheelScrolling(readerViewModel, documentPage, e);
        }

        /// <summary>
        /// Creates document cover for document
        /// </summary>
        /// <param name="document">Pointer to document handle</param>
        /// <param name="uri">URI that document cover was created</param>
        /// <returns></returns>
        public override DocumentCover CreateDocumentCover(IntPtr document, Uri uri)
        {
            return new PdfDocumentCover(document, uri);
        }

        public override DocumentCover CreateDocumentCover(string filename, int lanvovexId)
        {
            return new PdfDocumentCover(filename);
        }

        /// <summary>
        /// Creates document type specific zoomManager object
        /// </summary>
        /// <param name="previousZoomManager">Zoom manager object for current zoom mode</param>
        /// <param name="document">Document object</param>
        /// <param name="documentPage">Document page object</param>
        public override ZoomManager CreateZoomManager(ZoomManager previousZoomManager, Document document, IDocumentPage documentPage)
        {
            return new FullPageZoomManager(previousZoomManager, document, documentPage);
        }

        public override void UpdatePagePosition(IDocumentPage documentPage)
        {
            documentPage.ScrollViewerControl.ScrollToTop();
        }

        /// <summary>
        /// Move the current position according to the left, right, up, and down cursor key presses
        /// </summary>
        /// <remarks>
        /// This implementation deals with the possibility that the Left or Up cursor keys may have been
        /// used to move to the previous screen full of information while the PDF control is still displaying
        /// the top of the screen.
        /// </remarks>
        /// <returns>true if the keypress has been handled</returns>
        /// <param name="key">The cursor key that was pressed</param>
        /// <param name="viewModel">The view model for the main document reader page</param>
        public override bool ProcessCursorKey(Key key, ReaderViewModel viewModel, IDocumentPage documentPage)
        {
            switch (key)
            {
                case Key.Right:
                    m_pageScrollManager.ProcessHorizontalScrolling(viewModel, documentPage, false);
                    return true;
                case Key.Down:
                    m_pageScrollManager.ProcessKeyboardScrolling(viewModel, documentPage, true);
                    return true;
                case Key.Space:
                case Key.Next:
                    viewModel.NextScreen.Execute(null);
                    return true;

                case Key.Left:
                    m_pageScrollManager.ProcessHorizontalScrolling(viewModel, documentPage, true);
                    return true;
                case Key.Up:
                    m_pageScrollManager.ProcessKeyboardScrolling(viewModel, documentPage, false);
                    return true;
                case Key.Prior:
                    viewModel.PreviousScreen.Execute(null);
                    return true;

                default:
                    return false;
            }
        }       

        /// <summary>
        /// Font Size does not have any function for pdf documents
        /// </summary>
        public override void ApplyFontSizeSetting(Document doc)
        {
        }

        /// <summary>
        /// Performs scroll up/down button action
        /// </summary>
        /// <param name="readerViewModel">View model object to access current page number</param>
        /// /// <param name="documentPage">Document page object that contains ImageContainer object for navigation to the next or previous vertical/horizontal position</param>
        /// <param name="isScrollDown">Indicates scroll down or scroll up button press</param>
        public override void ProcessScrollButtonPress(ReaderViewModel readerViewModel, IDocumentPage documentPage, bool isScrollDown)
        {
            m_pageScrollManager.ProcessScrollButtonPress(readerViewModel, documentPage, isScrollDown);
        }
        #endregion
    }
}
