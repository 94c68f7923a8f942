/*
 * Changes reading display settings while a document is open. Each control applies its change at
 * once through m_documentSettings and then writes it to disk with UserSettings.Instance.Save().
 * The constructor presets every control from the saved values. Three flags make the selection
 * handlers skip the one SelectionChanged event that this presetting causes, so values are not
 * applied and saved again. Choosing night or sepia mode hides the theme chooser and returns to the
 * default theme. The advanced-settings checkbox animates the window height, and turning it off
 * resets font, theme and alignment.
 */
using System;
using System.Configuration;
using System.Windows;
using System.Windows.Controls;

using TormeRa.Settings;
using TormeRa.Reader;
using System.Windows.Media.Animation;
using TormeRa.Controls;
using TextAlignment = TormeRa.Settings.TextAlignment;

namespace TormeRa.Pages
{
    /// <summary>
    /// Logic for EPubSettingsDialogBox.xaml
    /// </summary>
    public partial class EPubSettingsDialogBox : SettingsDialogBox
    {
        /// <summary>
        /// The collapsed height equals the Height set in the XAML, so the window opens collapsed
        /// unless the constructor finds advanced settings active.
        /// </summary>
        private const double c_heightWithAdvancedSettings = 465d;
        private const double c_heightWithoutAdvancedSettings = 305d;
        /// <summary>
        /// Duration of the resize animation, in milliseconds.
        /// </summary>
        private const int c_animationDuration = 300;

        /// <summary>
        /// Maps an alignment combo index to its value: item 0 is Default, item 1 is Left and item 2
        /// is Justify.
        /// </summary>
        private static readonly TextAlignment[] s_comboBoxItemToTextAlignment = new TextAlignment[] { TextAlignment.Default, TextAlignment.Left, TextAlignment.Justify };
        /// <summary>
        /// Reverse map, indexed by the integer value of the stored TextAlignment, where -1 means no
        /// combo item. For example, a stored value of 4 selects item 2, while a stored value of 1
        /// gives -1 and leaves the combo unselected. The stored value must lie in 0–4 for this
        /// lookup.
        /// </summary>
        private static readonly int[] s_textAlignmentToComboBoxItem = new int[] { 0, -1, 1, -1, 2 }; 

        /// <summary>
        /// Each flag is set just before a selection is made in code, and the matching handler
        /// clears it while skipping that one event.
        /// </summary>
        private bool m_temporarilyDisableThemeChanges = false;
        private bool m_temporarilyDisableFontChanges = false;
        private bool m_temporarilyDisableAlignmentChanges = false;

        public EPubSettingsDialogBox(DocumentSettings documentSettings, DocumentPage documentPage) : base(documentSettings, documentPage)
        {
            InitializeComponent();

            int? themeIndex = null;
            // Fills the theme combo and remembers where the saved theme lands. If no name matches,
            // nothing is preselected and the flag stays clear.
            foreach (ColorTheme theme in ThemeSetting.ExistingThemes)
            {
                ThemeComboBox.Items.Add(theme);

                if (theme.Name == UserSettings.Instance.ThemeSetting.Setting)
                {
                    m_temporarilyDisableThemeChanges = true;
                    themeIndex = ThemeComboBox.Items.Count - 1;
                }
            }

            int? fontIndex = null;
            int i = 0;
            // The font list items are cast to IFont, and i tracks the position of the item whose
            // name matches the saved font.
            foreach (IFont item in FontFamilyList.Items)
            {
                if (item.Name == UserSettings.Instance.FontFamilySetting.Setting)
                {
                    m_temporarilyDisableFontChanges = true;
                    fontIndex = i;
                }

            i++;
            }

            // The height is set directly, without animation, when advanced settings were left on
            // last time.
            if (PersistentSettings.Instance.AdvancedSettingsActive)
            {
                AdvancedSettingsCheckBox.IsChecked = true;
                Height = c_heightWithAdvancedSettings;
            }
            
            // Set defaults for all UI elements
            NormalModeRadioButton.IsChecked = true;
            // Normal is checked first. Checking Night or Sepia then unchecks it through the shared
            // GroupName, so Normal stays checked only when both saved flags are false. Setting
            // IsChecked in code raises no Click, so OnViewModeClick does not run here.
            NightModeRadioButton.IsChecked = UserSettings.Instance.NightModeSetting.Setting;
            SepiaModeRadioButton.IsChecked = UserSettings.Instance.SepiaModeSetting.Setting;

            if (NightModeRadioButton.IsChecked.Value || SepiaModeRadioButton.IsChecked.Value)
            {
                ThemeComboBox.Visibility = Visibility.Hidden;
                NoThemeTextBox.Visibility = Visibility.Visible;
            }

            // The enum's integer value indexes the reverse map. A result of -1 skips both the
            // selection and its flag.
            int alignmentIndex = s_textAlignmentToComboBoxItem[(int)UserSettings.Instance.TextAlignmentSetting.Setting];
            if (alignmentIndex >= 0)
            {
                m_temporarilyDisableAlignmentChanges = true;
                AlignmentComboBox.SelectedIndex = alignmentIndex;
            }

            // These selections come after their flags were set, so each SelectionChanged they
            // raise is absorbed instead of being applied and saved.
            if (themeIndex.HasValue)
            {
                ThemeComboBox.SelectedIndex = themeIndex.Value;
            }

            if (fontIndex.HasValue)
            {
                FontFamilyList.SelectedIndex = fontIndex.Value;
            }

            // Disable (but show) buttons that are at their min or max value
            DisableSettingButtons(UserSettings.Instance.FontSizeSetting, DecreaseFontSize, IncreaseFontSize);
            DisableSettingButtons(UserSettings.Instance.MarginSizeSetting, DecreaseMarginSize, IncreaseMarginSize);
            DisableSettingButtons(UserSettings.Instance.LineSpacingSetting, DecreaseLineSpacing, IncreaseLineSpacing);
        }

        /// <summary>
        /// IsChecked is null only in the indeterminate state, which is ignored. Otherwise the new
        /// state sets the direction. Checking grows the window from 305 to 465 over 300 ms, and
        /// unchecking shrinks it back.
        /// </summary>
        private void OnAdvancedSettingsClick(object sender, RoutedEventArgs e)
        {
            if (!AdvancedSettingsCheckBox.IsChecked.HasValue)
            {
                return;
            }

            DoubleAnimation animation = new DoubleAnimation();
            animation.To = AdvancedSettingsCheckBox.IsChecked.Value ? c_heightWithAdvancedSettings : c_heightWithoutAdvancedSettings;
            animation.From = AdvancedSettingsCheckBox.IsChecked.Value ? c_heightWithoutAdvancedSettings : c_heightWithAdvancedSettings;
            animation.Duration = new TimeSpan(0, 0, 0, 0, c_animationDuration);
            this.BeginAnimation(HeightProperty, animation);

            // The state is persisted so that the next dialog opens at the matching height.
            PersistentSettings.Instance.AdvancedSettingsActive = AdvancedSettingsCheckBox.IsChecked.Value;
            // Each index change below runs its selection handler at once, and that handler applies
            // and saves the first item. ResetAdvancedSettings then resets the document settings,
            // and the result is saved again.
            if (!AdvancedSettingsCheckBox.IsChecked.Value)
            {
                FontFamilyList.SelectedIndex = 0;
                ThemeComboBox.SelectedIndex = 0;
                AlignmentComboBox.SelectedIndex = 0;
                m_documentSettings.ResetAdvancedSettings();
                UserSettings.Instance.Save();
            }
        }

        /// <summary>
        /// The sender picks the mode, and any other sender, the Normal button, gives Normal. In
        /// night or sepia mode a non-default theme is replaced by the default one. Item 0 is then
        /// selected with the flag set so that OnThemeSelected does not apply the theme a second
        /// time.
        /// </summary>
        private void OnViewModeClick(object sender, RoutedEventArgs e)
        {
            ViewModes viewMode = ViewModes.Normal;
            if (sender.Equals(NightModeRadioButton) || sender.Equals(SepiaModeRadioButton))
            {
                if (sender.Equals(NightModeRadioButton))
                {
                    viewMode = ViewModes.Night;
                }
                else if (sender.Equals(SepiaModeRadioButton))
                {
                    viewMode = ViewModes.Sepia;
                }

                ThemeComboBox.Visibility = Visibility.Hidden;
                NoThemeTextBox.Visibility = Visibility.Visible;

                if (UserSettings.Instance.ThemeSetting.Setting != ThemeSetting.DefaultTheme.Name)
                {
                    m_documentSettings.ChangeTheme(ThemeSetting.DefaultTheme);

                    m_temporarilyDisableThemeChanges = true;
                    ThemeComboBox.SelectedIndex = 0;
                }
            }
            else
            {
                NoThemeTextBox.Visibility = Visibility.Hidden;
                ThemeComboBox.Visibility = Visibility.Visible;
            }

            // The chosen mode is applied through the base class and then saved, after the theme
            // switch.
            ChangeViewMode(viewMode);
            UserSettings.Instance.Save();
        }

        /// <summary>
        /// Font size moves by FontSizeZoomManager.FontSizeDelta, while margin and line spacing move
        /// by 1. Button states are recomputed from the setting after each change, which keeps these
        /// buttons from stepping past either limit.
        /// </summary>
        private void OnIncreaseFontSizeClick(object sender, RoutedEventArgs e)
        {
            int newSize = UserSettings.Instance.FontSizeSetting.Setting + FontSizeZoomManager.FontSizeDelta;

            m_documentSettings.ChangeFontSize(newSize);
            UserSettings.Instance.Save();

            DisableSettingButtons(UserSettings.Instance.FontSizeSetting, DecreaseFontSize, IncreaseFontSize);
        }

        private void OnDecreaseFontSizeClick(object sender, RoutedEventArgs e)
        {
            int newSize = UserSettings.Instance.FontSizeSetting.Setting - FontSizeZoomManager.FontSizeDelta;
            
            m_documentSettings.ChangeFontSize(newSize);
            UserSettings.Instance.Save();

            DisableSettingButtons(UserSettings.Instance.FontSizeSetting, DecreaseFontSize, IncreaseFontSize);
        }

        private void OnIncreaseMarginSizeClick(object sender, RoutedEventArgs e)
        {
            int newSize = UserSettings.Instance.MarginSizeSetting.Setting + 1;

            m_documentSettings.ChangeMarginSize(newSize);
            UserSettings.Instance.Save();

            DisableSettingButtons(UserSettings.Instance.MarginSizeSetting, DecreaseMarginSize, IncreaseMarginSize);
        }

        private void OnDecreaseMarginSizeClick(object sender, RoutedEventArgs e)
        {
            int newSize = UserSettings.Instance.MarginSizeSetting.Setting - 1;

            m_documentSettings.ChangeMarginSize(newSize);
            UserSettings.Instance.Save();

            DisableSettingButtons(UserSettings.Instance.MarginSizeSetting, DecreaseMarginSize, IncreaseMarginSize);
        }

        private void OnIncreaseLineSpacingClick(object sender, RoutedEventArgs e)
        {
            int newSize = UserSettings.Instance.LineSpacingSetting.Setting + 1;

            m_documentSettings.ChangeLineSpacing(newSize);
            UserSettings.Instance.Save();

            DisableSettingButtons(UserSettings.Instance.LineSpacingSetting, DecreaseLineSpacing, IncreaseLineSpacing);
        }

        private void OnDecreaseLineSpacingClick(object sender, RoutedEventArgs e)
        {
            int newSize = UserSettings.Instance.LineSpacingSetting.Setting - 1;

            m_documentSettings.ChangeLineSpacing(newSize);
            UserSettings.Instance.Save();

            DisableSettingButtons(UserSettings.Instance.LineSpacingSetting, DecreaseLineSpacing, IncreaseLineSpacing);
        }

        /// <summary>
        /// Skips the one event raised when the constructor presets the alignment. Otherwise the
        /// selected index is translated through s_comboBoxItemToTextAlignment.
        /// </summary>
        private void OnAlignmentSelected(object sender, SelectionChangedEventArgs e)
        {
            if (m_temporarilyDisableAlignmentChanges)
            {
                m_temporarilyDisableAlignmentChanges = false;
                return;
            }

            m_documentSettings.ChangeJustifiedTextMode(s_comboBoxItemToTextAlignment[AlignmentComboBox.SelectedIndex]);
            UserSettings.Instance.Save();
        }

        /// <summary>
        /// SelectedItem is null when nothing is selected, and then nothing is applied or saved.
        /// </summary>
        private void OnFontFamilySelected(object sender, SelectionChangedEventArgs e)
        {
            if (m_temporarilyDisableFontChanges)
            {
                m_temporarilyDisableFontChanges = false;
                return;
            }

            IFont chosenFont = FontFamilyList.SelectedItem as IFont;
            if (chosenFont != null)
            {
                m_documentSettings.ChangeFont(chosenFont.Name);
                UserSettings.Instance.Save();
            }
        }

        /// <summary>
        /// Same skip-once rule as the other selection handlers. A null or non-ColorTheme selection
        /// is ignored.
        /// </summary>
        private void OnThemeSelected(object sender, SelectionChangedEventArgs e)
        {
            if (m_temporarilyDisableThemeChanges)
            {
                m_temporarilyDisableThemeChanges = false;
                return;
            }

            ColorTheme theme = ThemeComboBox.SelectedItem as ColorTheme;
            if (theme == null)
            {
                return;
            }

            m_documentSettings.ChangeTheme(theme);
            UserSettings.Instance.Save();
        }

        /// <summary>
        /// Enables or disables the increase and decrease buttons for the passed range setting
        /// </summary>
        /// <param name="rangeSetting"></param>
        /// <param name="decreaseButton"></param>
        /// <param name="increaseButton"></param>
        private void DisableSettingButtons(IndividualRangeSetting rangeSetting, Button decreaseButton, Button increaseButton)
        {
            // Both buttons start enabled, so a button disabled at an earlier limit comes back once
            // the value moves away from it.
            increaseButton.IsEnabled = true;
            decreaseButton.IsEnabled = true;

            // Max is tested first, so at most one button is disabled. A range whose min equals its
            // max would disable only the increase button.
            if (rangeSetting.IsSettingAtMax)
            {
                increaseButton.IsEnabled = false;
            }
            else if (rangeSetting.IsSettingAtMin)
            {
                decreaseButton.IsEnabled = false;
            }
        }
    }
}
