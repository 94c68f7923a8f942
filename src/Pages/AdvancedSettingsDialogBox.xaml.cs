/*
 * Builds a tabbed settings dialog whose tab names in TabList and whose ISettingTab objects in
 * m_tabs are added in the same order, so a list index selects the matching tab. Switching tabs
 * hides the previous tab's content and shows the new one. Handlers change the default account,
 * authorize or deauthorize the device, trigger an update check and store the data-sharing choice.
 * Changes to accounts or activation are followed by a refresh of the account list or a re-show of
 * the current tab, so the visible panels match the new state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Navigation;
using TormeRa.Controls;
using TormeRa.Lanvovex;
using TormeRa.Reader;
using TormeRa.Settings;
using TormeRa.Utilities;
using TormeRa.ViewModels;

namespace TormeRa.Pages
{
    public partial class AdvancedSettingsDialogBox : ReaderDialog
    {
        /// <summary>
        /// Parallel to TabList.Items: entry i is the content for list item i. Adding an item to one
        /// without the other breaks OnTabSelectionChanged.
        /// </summary>
        private readonly ISettingTab[] m_tabs;
        /// <summary>
        /// Index into m_tabs of the tab whose content is showing now.
        /// </summary>
        private int m_currentlyActiveTab;

        public AdvancedSettingsDialogBox()
        {
            InitializeComponent();

            Owner = Application.Current.MainWindow;

            List<ISettingTab> settingTabs = new List<ISettingTab>();

            TabList.Items.Add(App.GetString("AuthorizationTab"));
            // The authorization tab is always added first, at index 0.
            settingTabs.Add(new AuthorizationSettingTab(AuthorizationTab, DeauthorizationTab));

            if (!String.IsNullOrEmpty(App.GetString("MessageServerUrl")))
            {
                TabList.Items.Add(App.GetString("UpdateTab"));
                settingTabs.Add(new RegularSettingTab(UpdatesTab));
            }

            if (Windows10Detector.IsWindows10())
            {
                TextBlockTryWindows10.Visibility = Visibility.Visible;
                ButtonTryWindows10.Visibility = Visibility.Visible;
            }


            // Only the initial value is loaded here. The setting is written back only in
            // OnSaveClick.
            CheckBoxDataOptIn.IsChecked = PersistentSettings.Instance.IsDataOptIn;

            m_tabs = settingTabs.ToArray();
            m_currentlyActiveTab = 0;

            // Setting SelectedIndex can raise OnTabSelectionChanged, which hides tab 0 and shows
            // it again, leaving the same result.
            m_tabs[m_currentlyActiveTab].IsVisible = true;
            TabList.SelectedIndex = m_currentlyActiveTab;            
        }

        /// <summary>
        /// Rebuilds the account list. The first activation info is rendered bold in a TextBlock,
        /// and the rest are plain strings. With one account there is one bold row and the
        /// change-default button is collapsed; it appears only with two or more.
        /// </summary>
        private void RefreshUserIdsList()
        {
            IdsList.Items.Clear();

            var activationInfos = App.Instance.Activator.GetActivationInfos();
            if (activationInfos.Length != 0)
            {
                var tb = new TextBlock();
                tb.Inlines.Add(new Bold(new Run(" " + string.Format(App.GetString("AddAccountUsernameMask"), activationInfos[0].Username, activationInfos[0].Authority))));
                IdsList.Items.Add(tb);
            }

            for (int i = 1; i < activationInfos.Length; i++)
            {
                IdsList.Items.Add(" " + string.Format(App.GetString("AddAccountUsernameMask"),
                    activationInfos[i].Username,
                    activationInfos[i].Authority));
            }

            ChangeDefaultButton.Visibility = activationInfos.Length > 1 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnDialogLoaded(object sender, RoutedEventArgs e)
        {
            RefreshUserIdsList();
        }

        private void OnTabSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex is -1 when the selection is cleared, and that must not be used as an
            // index into m_tabs.
            if (TabList.SelectedIndex < 0)
            {
                return;
            }

            // The old tab is hidden before the index changes; otherwise its content would stay
            // visible under the new tab's.
            m_tabs[m_currentlyActiveTab].IsVisible = false;
            m_currentlyActiveTab = TabList.SelectedIndex;
            m_tabs[m_currentlyActiveTab].IsVisible = true;
        }

        private void OnChangeDefaultClick(object sender, RoutedEventArgs e)
        {
            ChangeDefaultAccountDialogBox dialog = new ChangeDefaultAccountDialogBox
            {
                Owner = this
            };
            dialog.ShowDialog();

            // Acts only when the dialog returned a non-empty id that differs from the stored
            // primary id. Cancelling or picking the current default changes nothing.
            if (!String.IsNullOrEmpty(dialog.DefaultUserId) &&
                PersistentSettings.Instance.PrimaryUserId != dialog.DefaultUserId)
            {
                App.Instance.Activator.ChangePrimaryAccount(dialog.DefaultUserId);
                RefreshUserIdsList();
            }
        }

        private void OnDeauthorizeClick(object sender, RoutedEventArgs e)
        {
            App.Instance.Activator.Deactivate();
            // Setting the current tab visible again makes AuthorizationSettingTab re-check
            // activation and swap to the authorize panel.
            m_tabs[m_currentlyActiveTab].IsVisible = true;
            var locator = (ViewModelLocator)App.Instance.FindResource("viewModelLocator");
            // The library view model is refreshed after deactivation.
            locator.LibraryViewModel.RefreshItems(true);

            DeviceApi.SetOrientedFlag();
        }

        private void OnAuthorizeClick(object sender, RoutedEventArgs e)
        {
            AuthorizationDialogController controller = new AuthorizationDialogController(
                new SimpleAuthorizationDialogBoxFactory(this), null);
            controller.DisplayDialog(false);

            // After the controller returns, the list and panels are refreshed only when activation
            // was not cancelled.
            if (!controller.ActivationCancelled)
            {
                RefreshUserIdsList();
                m_tabs[m_currentlyActiveTab].IsVisible = true;
            }
        }

        private void OnSaveClick(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool. A null (indeterminate) box leaves the stored setting
            // unchanged.
            if (CheckBoxDataOptIn.IsChecked != null)
            {
                PersistentSettings.Instance.IsDataOptIn = CheckBoxDataOptIn.IsChecked.Value;
            }
            Close();
        }

        private void OnCheckForUpdatesClick(object sender, RoutedEventArgs e)
        {
            // Runs the message center's check with true, from the library page held by
            // App.Instance.
            App.Instance.LibraryPage.MessageCenter.CheckMessages(true);
        }

        private void OnTryWindows10Click(object sender, RoutedEventArgs e)
        {
            Process.Start("https://www.microsoft.com/store/apps/9nblggh4xfhr");
        }

        private void OnHyperlinkRequetNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Opens the hyperlink's URI with the system's default handler.
            Process.Start(e.Uri.ToString());
        }
    }
}
