using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NLog;
using TormeRa.DocumentDescription;
using TormeRa.Infractructure;
using TormeRa.NetMessaging;
using TormeRa.Reader;
using TormeRa.ViewModels;

namespace TormeRa.Pages
{
    /// <summary>
    /// The first screen: the library list bound to LibraryViewModel and the controls every library action
    /// starts from. App sets it as App.LibraryPage before the view model is made, and navigates to it.
    /// </summary>
    public partial class LibraryPage : Page, ILibraryPage
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        private const string c_nowReadingTitleResourceKey = "NowReadingPanelTitle";

        private readonly LibPageLeftPanelController m_leftPanelController;
        private LibraryPageMode m_libraryPageMode;
        private bool m_isStarted;

        public MessageCenter MessageCenter { get; }

        public Window ContainingWindow
        {
            get { return Window.GetWindow(this); }
        }

        private LibraryViewModel ViewModel
        {
            get { return (LibraryViewModel)DataContext; }
        }

        public LibraryPage()
        {
            InitializeComponent();

            MessageCenter = new MessageCenter(Dispatcher, this);
            m_libraryPageMode = new NormalLibraryPageMode(this);

            m_leftPanelController = new LibPageLeftPanelController();
            m_leftPanelController.AddLeftPanelItem(LibPageLeftPanel.NowReading,
                new LibPageLeftPanelItem(NowReadingPanel, LeftPanelTitleTextBlock, c_nowReadingTitleResourceKey, CloseLeftPanel));
        }

        /// <summary>
        /// The start of the program, once the page is shown in the main window: first run (EULA, then
        /// sign-in), the library, network monitoring, the update check and the program's own argument.
        /// </summary>
        private async void OnPageLoaded(object sender, RoutedEventArgs e)
        {
            if (m_isStarted)
            {
                return;
            }
            m_isStarted = true;

            new FirstRunManager(ContainingWindow).Run();
            ViewModel.RefreshItems();
            App.StartNetworkMonitoring();
            MessageCenter.CheckMessages(false);

            // The first instance's arguments take the same way as those a second instance hands over
            await App.Instance.SignalExternalCommandLineArgs(Environment.GetCommandLineArgs());
        }

        /// <summary>
        /// Opens what a file association or the command line hands over (App.SignalExternalCommandLineArgs
        /// takes tormera:// links itself): a link command, a book file (added as Add book adds it) or an
        /// ACSM voucher (fulfilled as Open ACSM does).
        /// </summary>
        public void ProcessCommandLineArgument(string commandLine)
        {
            log.Info("ProcessCommandLineArgument: " + commandLine);

            FennovanLinkCommand linkCommand = FennovanLinkCommand.CreateInstance(commandLine, ViewModel, Dispatcher, false);
            if (linkCommand != null)
            {
                linkCommand.Execute();
                return;
            }

            OriginalFile originalFile = OriginalFile.CreateOriginalFile(commandLine, ViewModel, false, true);
            if (originalFile is AcsmOriginalFile)
            {
                if (ShouldProcessOpenAscmFileCommand())
                {
                    ViewModel.OpenOrFulfillAndReadFile(commandLine, typeof(AcsmOriginalFile));
                }
            }
            else if (originalFile is DocumentOriginalFile)
            {
                if (ShouldProcessAddBookCommand())
                {
                    ViewModel.OpenOrFulfillAndReadFile(commandLine, typeof(DocumentOriginalFile), false, false, true);
                }
            }
            else
            {
                log.Warn("ProcessCommandLineArgument: nothing to open in '{0}'", commandLine);
            }
        }

        #region ILibraryPage

        public void ExitDeleteMode()
        {
            m_libraryPageMode = m_libraryPageMode.GetNextLibraryPageMode();
            DeleteModeButton.IsChecked = false;
            ViewModel.ExitDeleteMode();
        }

        public DocumentListBoxItem GetSelectedItem()
        {
            return LibraryListBox.SelectedItem as DocumentListBoxItem;
        }

        public bool ShouldProcessOpenAscmFileCommand()
        {
            return m_libraryPageMode.ShouldProcessOpenAscmFileCommand();
        }

        public bool ShouldProcessAddBookCommand()
        {
            return m_libraryPageMode.ShouldProcessAddBookCommand();
        }

        public bool ShouldProcessDeleteBookCommand()
        {
            return m_libraryPageMode.ShouldProcessDeleteBookCommand();
        }

        public bool ShouldProcessShowItemInfoCommand()
        {
            return m_libraryPageMode.ShouldProcessShowItemInfoCommand();
        }

        public Task OpenBook(LibraryItem libraryItem)
        {
            return ViewModel.OpenBook(libraryItem);
        }

        public void SetStatus(string text)
        {
            StatusTextBlock.Text = text;
        }

        public void SetNetworkStatus(bool available)
        {
            NetworkStatusTextBlock.Visibility = available ? Visibility.Collapsed : Visibility.Visible;
        }

        #endregion

        public void EnterFullScreen()
        {
            FullScreenButton.Content = App.GetString("ExitFullScreen");
        }

        public void ExitFullScreen()
        {
            FullScreenButton.Content = App.GetString("FullScreen");
        }

        private void OpenItem(DocumentListBoxItem item)
        {
            if (item != null)
            {
                ViewModel.OpenBookCommand.Execute(item.LibraryItem);
            }
        }

        private void OnOpenClick(object sender, RoutedEventArgs e)
        {
            OpenItem(GetSelectedItem());
        }

        private void OnListDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (!m_libraryPageMode.ShouldProcessOnListDoubleClick()) { return; }

            OpenItem(GetSelectedItem());
        }

        private void OnItemRightClick(object sender, MouseButtonEventArgs e)
        {
            if (!m_libraryPageMode.ShouldProcessOnItemRightClick()) { return; }

            ViewModel.ShowItemInfoCommand.Execute(null);
        }

        private void OnItemDeleteClick(object sender, RoutedEventArgs e)
        {
            LibraryListBox.SelectedItem = ((FrameworkElement)sender).DataContext;
            ViewModel.DeleteBookCommand.Execute(null);
        }

        private void OnDeleteModeClick(object sender, RoutedEventArgs e)
        {
            if (DeleteModeButton.IsChecked == true)
            {
                m_libraryPageMode = new DeleteBooksLibraryPageMode(this);
                ViewModel.EnterDeleteMode();
            }
            else
            {
                ExitDeleteMode();
            }
        }

        private void OnRefreshClick(object sender, RoutedEventArgs e)
        {
            ViewModel.RefreshItems(true);
        }

        private void OnImportBooksClick(object sender, RoutedEventArgs e)
        {
            if (!m_libraryPageMode.ShouldProcessOnImportBooksClick()) { return; }

            ViewModel.PerformImportCloudCommand();
        }

        private void OnCloudDriveSignOutClick(object sender, RoutedEventArgs e)
        {
            ViewModel.DropGraphAuth();
        }

        private void OnViewThumbnailsClick(object sender, RoutedEventArgs e)
        {
            if (!m_libraryPageMode.ShouldProcessOnViewThumbnailsClick()) { return; }

            LibraryListBox.ItemTemplate = (DataTemplate)FindResource("ThumbnailTemplate");
            LibraryListBox.ItemsPanel = (ItemsPanelTemplate)FindResource("ThumbnailPanel");
        }

        private void OnViewListClick(object sender, RoutedEventArgs e)
        {
            if (!m_libraryPageMode.ShouldProcessOnViewListClick()) { return; }

            LibraryListBox.ItemTemplate = (DataTemplate)FindResource("ListTemplate");
            LibraryListBox.ItemsPanel = (ItemsPanelTemplate)FindResource("ListPanel");
        }

        private void OnSortSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Raised while the markup loads, before the page has its view model
            if (DataContext == null) { return; }

            ViewModel.SwitchOrder((DocumentLibraryOrder)SortComboBox.SelectedIndex);
        }

        private void OnOpenNowReadingClick(object sender, RoutedEventArgs e)
        {
            if (!m_libraryPageMode.ShouldProcessOnOpenNowReadingClick()) { return; }

            NowReadingBookTextBlock.Text = ViewModel.NowReadingItem != null ? ViewModel.NowReadingItem.Name : string.Empty;
            NowReadingBookButton.IsEnabled = ViewModel.NowReadingItem != null;
            m_leftPanelController.ActivateItem(LibPageLeftPanel.NowReading);
        }

        private void OnNowReadingBookClick(object sender, RoutedEventArgs e)
        {
            if (!m_libraryPageMode.ShouldProcessOnNowReadingBookClick()) { return; }

            if (ViewModel.NowReadingItem != null)
            {
                NavigationServiceHelper.Navigate(App.Instance.DocumentPage);
            }
        }

        private void OnLeftPanelCloseClick(object sender, RoutedEventArgs e)
        {
            if (!m_libraryPageMode.ShouldProcessOnLeftPanelCloseClick()) { return; }

            CloseLeftPanel();
        }

        private void CloseLeftPanel()
        {
            m_leftPanelController.ActivateItem(null);
        }

        private void OnAppPreferencesClick(object sender, RoutedEventArgs e)
        {
            if (!m_libraryPageMode.ShouldProcessOnAppPreferencesClick()) { return; }

            new AdvancedSettingsDialogBox().ShowDialog();
        }

        private void OnAboutClick(object sender, RoutedEventArgs e)
        {
            if (!m_libraryPageMode.ShouldProcessOnAboutClick()) { return; }

            GeneralCommands.AboutCommand.Execute(null, this);
        }

        private void OnFullScreenClick(object sender, RoutedEventArgs e)
        {
            App.Instance.ToggleFullScreen();
        }
    }
}
