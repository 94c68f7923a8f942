using TormeRa.Controls;
using TormeRa.Pages;
using TormeRa.Reader;
using TormeRa.ViewModels;
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace TormeRa.Settings
{
    //
    // This is an implementation of the Command pattern.
    //
    public abstract class DocumentSettings
    {
        private static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        private readonly ReaderViewModel m_readerViewModel;
        private readonly IDocumentPage m_documentPage;

        /// <summary>
        /// Get the ReaderViewModel associated with this DocumentSettings object.
        /// </summary>
        protected ReaderViewModel ReaderViewModel
        {
            get { return m_readerViewModel; }
        }

        protected IDocumentPage DocumentPage
        {
            get { return m_documentPage; }
        }

        public abstract void ChangeJustifiedTextMode(TextAlignment textAlignment);
        public abstract void ChangeFont(string fontFamilyName);
        public abstract void ChangeFontSize(int newFontSize);
        public abstract void ChangeMarginSize(int newMarginSize);
        public abstract void ChangeLineSpacing(int newLineSpacing);
        public abstract void ChangeTheme(ColorTheme colorTheme);
        public abstract void ResetAdvancedSettings();
        public abstract void SwitchZoomMode(ZoomModes zoomMode);

        protected abstract SettingsDialogBox CreateSettingsDialog(DocumentPage documentPage);

        //
        // Define user settings for display in CSS
        //
        private readonly CssDefinition[] m_cssDefinitions;

        // Needed to show the zoom mode in the font size dialog
        public ZoomModes? CurrentZoomMode
        {
            get { return ReaderViewModel.CurrentZoomMode; }
        }

        public DocumentSettings(ReaderViewModel readerViewModel, IDocumentPage documentPage)
        {
            m_readerViewModel = readerViewModel;
            m_documentPage = documentPage;
            //
            // Create the CSS definition table here, and assign it to m_cssDefinitions later
            //
            CssDefinition bodyDefinition = new CssDefinition("body",
                UserSettings.Instance.BackgroundColorSetting, UserSettings.Instance.ForegroundColorSetting,
                UserSettings.Instance.FontFamilySetting);
            CssDefinition pDefinition = new CssDefinition("p",
                UserSettings.Instance.TextAlignmentSetting, UserSettings.Instance.LineSpacingSetting,
                UserSettings.Instance.FontFamilySetting);
            CssDefinition divDefinition = new CssDefinition("div",
                UserSettings.Instance.BackgroundColorSetting, UserSettings.Instance.ForegroundColorSetting,
                UserSettings.Instance.FontFamilySetting);
            CssDefinition chapterHeaderDefinition = new CssDefinition(".chapterHeader",
                UserSettings.Instance.BackgroundColorSetting);
            CssDefinition chapterHeaderCountDefinition = new CssDefinition(".chapterHeader .count",
                UserSettings.Instance.BackgroundColorSetting);
            CssDefinition chapterHeaderTranslationDefinition = new CssDefinition(".chapterHeader .translation",
                UserSettings.Instance.BackgroundColorSetting);

            m_cssDefinitions = new[] {
				bodyDefinition,
				pDefinition,
				divDefinition,
				chapterHeaderDefinition,
				chapterHeaderCountDefinition,
				chapterHeaderTranslationDefinition
			};
        }

        /// <summary>
        /// Reload the document with the new view mode
        /// </summary>
        public void ChangeViewMode(ViewModes viewMode)
        {
            switch (viewMode)
            {
                case ViewModes.Night:
                    UserSettings.Instance.NightModeSetting.Setting = true;
                    UserSettings.Instance.SepiaModeSetting.Setting = false;
                    break;
                case ViewModes.Sepia:
                    UserSettings.Instance.NightModeSetting.Setting = false;
                    UserSettings.Instance.SepiaModeSetting.Setting = true;
                    break;
                default:
                    UserSettings.Instance.NightModeSetting.Setting = false;
                    UserSettings.Instance.SepiaModeSetting.Setting = false;
                    break;
            }

            ReloadDocument();
        }

        /// <summary>
        /// Regenerate the CSS styles file and reload the document, so that the user sees the document with the new settings
        /// </summary>
        public void RegenerateCssFile()
        {
            try
            {
                using (FileStream fileStream = new FileStream(AppSettings.UserStylePath, FileMode.Create))
                {
                    using (StreamWriter streamWriter = new StreamWriter(fileStream))
                    {
                        if (UserSettings.Instance.FontFamilySetting.IsCssStringNeeded)
                        {
                            streamWriter.Write(UserSettings.Instance.FontFamilySetting.CreateFontFamilyDefinition());
                        }

                        foreach (CssDefinition cssDefinition in m_cssDefinitions)
                        {
                            if (cssDefinition.IsCssStringNeeded)
                            {
                                streamWriter.Write(cssDefinition.CreateCssString());
                            }
                        }
                    }
                }

                ReloadDocument();
            }
            catch (Exception ex)
            {
                log.Error(ex, "Exception while writing the style file or reloading the document.");
            }
        }

        /// <summary>
        /// Reload the document, and show a Wait indicator while doing so
        /// </summary>
        protected void ReloadDocument()
        {
            Cursor oldCursor = m_documentPage.ContainingWindow.Cursor;
            m_documentPage.ContainingWindow.Cursor = Cursors.Wait;

            m_readerViewModel.RecreateDocument();

            m_documentPage.ContainingWindow.Cursor = oldCursor;
        }

        /// <summary>
		/// Show the Book Settings dialog box.
		/// </summary>
		public void OpenSettingsDialog(DocumentPage documentPage)
        {
            //
            // Get the right settings dialog box from the concrete document type opened
            // and configure it as being owned by the main application window.
            //
            SettingsDialogBox settingsDialogBox = CreateSettingsDialog(documentPage);
            settingsDialogBox.Owner = documentPage.ContainingWindow;
            
            settingsDialogBox.ShowDialog();
        }
    }
}
