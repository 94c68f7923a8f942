using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using TormeRa.Pages;
using TormeRa.Reader;
using TormeRa.Settings;
using TormeRa.ViewModels;

namespace TormeRa.DocumentDescription
{
	/// <summary>
	/// Contains characteristics of ePub document type. 
	/// </summary>
	public class EPubCharacteristics : DocumentTypeCharacteristics
	{
        #region Overrides of DocumentTypeCharacteristics

        protected override string Extension { get { return ".epub"; } }

        protected override string FallbackMimeType { get { return "application/epub+zip"; } }

        /// <summary>
        /// Name of the type of document
        /// </summary>
        public override string TypeName
        {
            get { return App.GetString("EPubTypeName"); }
        }
        #endregion

        #region Overrides of DocumentTypeCharacteristics

        public override void Reset()
        {
        }

        #endregion

        /// <summary>
        /// Update scroll bar visibility according to document type
        /// </summary>
        public override void UpdateScrollBarVisibility(IDocumentPage documentPage)
        {
            documentPage.ShowHorizontalScrollBar = false;
            documentPage.ShowVerticalScrollBar = false;
        }
        #region Overrides of DocumentTypeCharacteristics
        /// <summary>
        /// Configures main window UI
        /// </summary>
        public override void SetMainWindowControls(IDocumentPage documentPage)
        {
            documentPage.ShowHorizontalScrollBar = false;
            documentPage.ShowVerticalScrollBar = false;
            
            documentPage.ChangeImageContainerMargin(UserSettings.Instance.MarginSizeSetting.MarginSize);
            documentPage.ShowZoomButtons(false);

            if (UserSettings.Instance.NightModeSetting.Setting)
            {
                documentPage.SetScrollViewerBackground(Brushes.Black);
            }
            else if (UserSettings.Instance.SepiaModeSetting.Setting)
            {
                documentPage.SetScrollViewerBackground((Application.Current.Resources["SepiaBrush"] as SolidColorBrush));
            }
            else
            {
                documentPage.SetScrollViewerBackground(new SolidColorBrush(UserSettings.Instance.BackgroundColorSetting.Color));
            }
        }
        #endregion

        #region Overrides of DocumentTypeCharacteristics

        /// <summary>
        /// Converts page content to an image that is shown in the reader UI.
        /// </summary>
        public override void CreateImage(ReaderViewModel viewModel, IDocumentPage documentPage, ZoomManager zoomManager)
        {
            viewModel.RecreateImage(documentPage.ImageDrawingAreaSize);
            viewModel.ShowPageNumbers(false);
        }

        /// <summary>
        /// Performs image resizing based onn the main window dimensions.
        /// </summary>
        public override void ResizeImage(ReaderViewModel viewModel, IDocumentPage documentPage, ZoomManager zoomManager)
        {
            viewModel.RecreateImage(documentPage.ImageDrawingAreaSize);
        }

        /// <summary>
        /// Creates settings object for document type
        /// </summary>
        public override DocumentSettings CreateSettingsObject(ReaderViewModel readerViewModel, IDocumentPage documentPage)
        {
            return new EPubSettings(readerViewModel, documentPage);
        }

        /// <summary>
        /// Performs mouse wheel actions for document type
        /// </summary>
        public override void ProcessMouseWheel(ReaderViewModel readerViewModel, IDocumentPage documentPage, MouseWheelEventArgs e)
        {
            if (e.Delta < 0)
                readerViewModel.NextScreen.Execute(null);
            else
                readerViewModel.PreviousScreen.Execute(null);

            e.Handled = true;
        }

        public override DocumentCover CreateDocumentCover(IntPtr document, Uri uri)
        {
            return new EpubDocumentCover(document, uri);
        }

        public override DocumentCover CreateDocumentCover(string filename, int lanvovexId)
        {
            return new EpubDocumentCover(filename, lanvovexId);
        }

        /// <summary>
        /// Creates document type specific zoomManager object
        /// </summary>
        public override ZoomManager CreateZoomManager(ZoomManager previousZoomManager, Document document, IDocumentPage documentPage)
        {
            return new FontSizeZoomManager(previousZoomManager, document, documentPage);
        }

        /// <summary>
        /// No need to update page position for ePubs
        /// </summary>
        public override void UpdatePagePosition(IDocumentPage documentPage)
        {            
        }

        /// <summary>
        /// Move the current position according to the left, right, up, and down cursor key presses
        /// </summary>
        /// <returns>true if the keypress has been handled</returns>
        /// <param name="key">The cursor key that was pressed</param>
        /// <param name="viewModel">The view model for the main document reader page</param>
        public override bool ProcessCursorKey(Key key, ReaderViewModel viewModel, IDocumentPage documentPage)
        {
            switch (key)
            {
                case Key.Space:
                case Key.Next:
                case Key.Down:
                case Key.Right:
                    viewModel.NextScreen.Execute(null);
                    return true;

                case Key.Prior:
                case Key.Up:
                case Key.Left:
                    viewModel.PreviousScreen.Execute(null);
                    return true;

                default:
                    return false;
            }
        }

        public override void ApplyFontSizeSetting(Document doc)
        {
            double newFontSize = doc.GetDefaultFontSize() + UserSettings.Instance.FontSizeSetting.Setting;
            doc.SetDefaultFontSize(newFontSize);
        }

        public override void ProcessScrollButtonPress(ReaderViewModel readerViewModel, IDocumentPage documentPage, bool isScrollDown)
        {
        }
        #endregion
    }
}
