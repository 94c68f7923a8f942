using TormeRa.Pages;
using TormeRa.Reader;
using TormeRa.ViewModels;
using System;

namespace TormeRa.Settings
{
    /// <summary>
    /// The settings of a PDF document: its view mode (in DocumentSettings) and zoom; the text settings are ePub only
    /// </summary>
    public class PdfSettings : DocumentSettings
    {
        public PdfSettings(ReaderViewModel readerViewModel, IDocumentPage documentPage)
            : base(readerViewModel, documentPage)
        {
        }

        public override void ChangeJustifiedTextMode(TextAlignment textAlignment)
        {
            throw new InvalidOperationException("ChangeJustifiedTextMode() should not be called for a PDF document.");
        }

        public override void ChangeFont(string fontFamilyName)
        {
            throw new InvalidOperationException("ChangeFont() should not be called for a PDF document.");
        }

        public override void ChangeFontSize(int newFontSize)
        {
            throw new InvalidOperationException("ChangeFontSize() should not be called for a PDF document.");
        }

        public override void ChangeMarginSize(int newMarginSize)
        {
            throw new InvalidOperationException("ChangeMarginSize() should not be called for a PDF document.");
        }

        public override void ChangeLineSpacing(int newLineSpacing)
        {
            throw new InvalidOperationException("ChangeLineSpacing() should not be called for a PDF document.");
        }

        public override void ChangeTheme(ColorTheme colorTheme)
        {
            throw new InvalidOperationException("ChangeTheme() should not be called for a PDF document.");
        }

        public override void ResetAdvancedSettings()
        {
            throw new InvalidOperationException("ResetAdvancedSettings() should not be called for a PDF document.");
        }

        public override void SwitchZoomMode(ZoomModes zoomMode)
        {
            ReaderViewModel.SwitchZoomMode(zoomMode);
        }

        /// <summary>
        /// Show the PDF Settings dialog box.
        /// </summary>
        protected override Controls.SettingsDialogBox CreateSettingsDialog(DocumentPage documentPage)
        {
            return new PdfSettingsDialogBox(this, documentPage);
        }
    }
}
