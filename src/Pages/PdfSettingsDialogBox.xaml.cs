/*
 * Lets the user choose the PDF colour scheme (normal, night or sepia) and a zoom mode. The
 * constructor copies the stored user settings into the radio buttons and the zoom list. A radio
 * click goes through the ChangeViewMode override, which extends the base behaviour by repainting
 * the page's scroll viewer background and reapplying the zoom, and then saves the user settings. A
 * zoom list index is cast straight to ZoomModes, so the item order must match the enum order.
 */
using System;
using System.Windows.Media;
using System.Windows.Controls;

namespace TormeRa.Pages
{
    using TormeRa.Controls;
    using TormeRa.Reader;
    using TormeRa.Settings;

    /// <summary>
    /// Interaction logic for PdfSettingsDialogBox.xaml
    /// </summary>
    public partial class PdfSettingsDialogBox : Controls.SettingsDialogBox
    {
        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="PdfSettingsDialogBox"/> class.
        /// </summary>
        /// <param name="documentSettings"> The document settings. </param>
        /// <param name="documentPage"> The document Page. </param>
        public PdfSettingsDialogBox(DocumentSettings documentSettings, DocumentPage documentPage)
            : base(documentSettings, documentPage)
        {
            InitializeComponent();

            // Normal is checked first and then overridden. Radio buttons in the same panel form
            // one group, so a true night or sepia setting unchecks it; if both are true, sepia
            // ends up checked.
            NormalModeRadioButton.IsChecked = true;
            NightModeRadioButton.IsChecked = UserSettings.Instance.NightModeSetting.Setting;
            SepiaModeRadioButton.IsChecked = UserSettings.Instance.SepiaModeSetting.Setting;
            if (documentSettings.CurrentZoomMode.HasValue)
            {
                // The enum value is used as the list index, e.g. a mode with value 2 selects the
                // third item.
                ZoomModesList.SelectedIndex = (int)documentSettings.CurrentZoomMode.Value;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// The on view mode click.
        /// </summary>
        /// <param name="sender"> The sender. </param>
        /// <param name="e"> The e. </param>
        private void OnViewModeClick(object sender, System.Windows.RoutedEventArgs e)
        {
            // The sender is compared with the night and sepia buttons; anything else, including
            // the normal button, falls back to Normal.
            if (sender.Equals(NightModeRadioButton))
            {
                this.ChangeViewMode(ViewModes.Night);
            }
            else if (sender.Equals(SepiaModeRadioButton))
            {
                this.ChangeViewMode(ViewModes.Sepia);
            }
            else
            {
                this.ChangeViewMode(ViewModes.Normal);
            }

            // Saves the user settings after every view-mode change.
            UserSettings.Instance.Save();
        }

        /// <summary>
        /// The on zoom level selected.
        /// </summary>
        /// <param name="sender"> The sender. </param>
        /// <param name="e"> The event args. </param>
        private void OnZoomLevelSelected(object sender, SelectionChangedEventArgs e)
        {
            // Runs on every selection change, including ones set in code, such as the
            // constructor's or ChangeViewMode's.
            this.m_documentSettings.SwitchZoomMode((ZoomModes)ZoomModesList.SelectedIndex);
        }

        /// <summary>
        /// Changes the view mode.
        /// </summary>
        /// <param name="viewMode">The view mode.</param>
        protected override void ChangeViewMode(ViewModes viewMode)
        {
            // The base change runs first; the background and zoom are then adjusted for the new
            // mode.
            base.ChangeViewMode(viewMode);
            switch (viewMode)
            {
                case ViewModes.Night:
                    this.m_documentPage.SetScrollViewerBackground(Brushes.Black);
                    break;

                case ViewModes.Sepia:
                    // The sepia background comes from the application's resources under the key
                    // "SepiaBrush".
                    this.m_documentPage.SetScrollViewerBackground(App.Current.Resources["SepiaBrush"] as SolidColorBrush);
                    break;

                default:
                    this.m_documentPage.SetScrollViewerBackground(Brushes.White);
                    break;
            }

            // Reapplies the selected zoom after a mode change. When nothing is selected, setting
            // index 0 raises SelectionChanged, which applies the first zoom mode through
            // OnZoomLevelSelected.
            if (ZoomModesList.SelectedIndex > -1)
            {
                this.m_documentSettings.SwitchZoomMode((ZoomModes)ZoomModesList.SelectedIndex);
            }
            else
            {
                ZoomModesList.SelectedIndex = 0;
            }
        }

        #endregion
    }
}
