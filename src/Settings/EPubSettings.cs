/*
 * Applies ePub reader setting changes: each override stores the new value in the shared
 * UserSettings singleton, then either regenerates the CSS style file or reloads the document
 * directly. RegenerateCssFile itself reloads after writing, so every setting must be stored before
 * it is called. Color changes repaint the page only when neither night nor sepia mode is on.
 */
using TormeRa.Pages;
using TormeRa.Reader;
using TormeRa.ViewModels;
using System;
using System.Windows.Media;

namespace TormeRa.Settings
{
    public class EPubSettings : DocumentSettings
    {
        public EPubSettings(ReaderViewModel readerViewModel, IDocumentPage documentPage)
            : base(readerViewModel, documentPage)
        {
        }

		public override void ChangeJustifiedTextMode(TextAlignment textAlignment)
		{
			UserSettings.Instance.TextAlignmentSetting.Setting = textAlignment;
			this.RegenerateCssFile();
		}

		public override void ChangeFont(string fontFamilyName)
		{
			UserSettings.Instance.FontFamilySetting.Setting = fontFamilyName;
			this.RegenerateCssFile();
		}

		public override void ChangeFontSize(int newFontSize)
		{
			// FontSizeSetting clamps to -4..28, so a request of 30 is stored as 28; font size
			// reaches the page through the reload rather than through the CSS file.
			UserSettings.Instance.FontSizeSetting.Setting = newFontSize;
			this.ReloadDocument();
		}

		public override void ChangeMarginSize(int newMarginSize)
		{
			UserSettings.Instance.MarginSizeSetting.Setting = newMarginSize;
			// MarginSize is read back after the store, so the page gets the value derived from the
			// stored setting, not the raw argument.
			this.DocumentPage.ChangeImageContainerMargin(UserSettings.Instance.MarginSizeSetting.MarginSize);
			this.ReloadDocument();
		}

		public override void ChangeLineSpacing(int newLineSpacing)
		{
			UserSettings.Instance.LineSpacingSetting.Setting = newLineSpacing;
			this.RegenerateCssFile();
		}

		public override void ChangeTheme(ColorTheme colorTheme)
		{
			// The theme name goes first because an unknown name throws NotSupportedException here,
			// before either color setting is changed.
			UserSettings.Instance.ThemeSetting.Setting = colorTheme.Name;
			UserSettings.Instance.ForegroundColorSetting.Setting = colorTheme.ForegroundColorString;
			UserSettings.Instance.BackgroundColorSetting.Setting = colorTheme.BackgroundColorString;

			// In night or sepia mode the new colors are only stored; no repaint or CSS rewrite
			// happens.
			if (!UserSettings.Instance.NightModeSetting.Setting && !UserSettings.Instance.SepiaModeSetting.Setting)
			{
				this.DocumentPage.ChangeBackgroundColor(colorTheme.BackgroundColor);
				this.DocumentPage.SetScrollViewerBackground(new SolidColorBrush(colorTheme.BackgroundColor));
				this.RegenerateCssFile();
			}
		}

		public override void ResetAdvancedSettings()
		{
			UserSettings.Instance.TextAlignmentSetting.ResetToDefault();
			UserSettings.Instance.LineSpacingSetting.ResetToDefault();
			UserSettings.Instance.FontFamilySetting.ResetToDefault();

			if (!UserSettings.Instance.NightModeSetting.Setting && !UserSettings.Instance.SepiaModeSetting.Setting)
			{
				UserSettings.Instance.ThemeSetting.ResetToDefault();
				UserSettings.Instance.ForegroundColorSetting.ResetToDefault();
				UserSettings.Instance.BackgroundColorSetting.ResetToDefault();
				this.DocumentPage.ChangeBackgroundColor(ThemeSetting.DefaultTheme.BackgroundColor);
				this.DocumentPage.SetScrollViewerBackground(new SolidColorBrush(ThemeSetting.DefaultTheme.BackgroundColor));
			}

			// Runs in every mode, so alignment, spacing and font resets always reach the CSS file.
			this.RegenerateCssFile();
		}

        public override void SwitchZoomMode(ZoomModes zoomMode)
        {
            throw new InvalidOperationException("SwitchZoomMode() should not be called for an ePub document.");
        }

        /// <summary>
		/// Show the Book Settings dialog box.
		/// </summary>
		protected override Controls.SettingsDialogBox CreateSettingsDialog(DocumentPage documentPage)
		{
			return new EPubSettingsDialogBox(this, documentPage);
		}
    }
}
