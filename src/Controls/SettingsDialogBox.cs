/*
 * Base for settings dialogs that act on one open document page and its settings object, switching
 * the reading theme.
 */
using System.Windows;
using System.Windows.Media;
using TormeRa.Pages;
using TormeRa.Settings;

namespace TormeRa.Controls
{
	public class SettingsDialogBox : ReaderDialog
	{
		protected readonly DocumentSettings m_documentSettings;
		protected readonly DocumentPage m_documentPage;

		public SettingsDialogBox(DocumentSettings documentSettings, DocumentPage documentPage)
		{
			m_documentSettings = documentSettings;
			m_documentPage = documentPage;
		}

		/// <summary>
		/// Paints the page first and then records the mode in the document settings. Night is
		/// black, Sepia uses the SepiaBrush resource, and any other mode builds a new brush from
		/// the user's background colour.
		/// </summary>
		protected virtual void ChangeViewMode(ViewModes viewMode)
		{
			switch (viewMode)
			{
			case ViewModes.Night:
				m_documentPage.Background = Brushes.Black;
				break;
			case ViewModes.Sepia:
				m_documentPage.Background = (Application.Current.Resources["SepiaBrush"] as SolidColorBrush);
				break;
			default:
				m_documentPage.Background = new SolidColorBrush(UserSettings.Instance.BackgroundColorSetting.Color);
				break;
			}
			m_documentSettings.ChangeViewMode(viewMode);
		}
	}
}
