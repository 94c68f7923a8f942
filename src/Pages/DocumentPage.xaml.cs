/*
 * The reader page: shows the page image of the open book in its scroll viewer and passes keys,
 * wheel turns, clicks and selections to the ReaderViewModel, whose commands the toolbar binds.
 * The side panel shows contents, notes, search, references and book information. The page also
 * opens the settings and location dialogs, exports notes, returns or deletes the open book, and
 * speaks the current screen when the view model asks for it.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using NLog;
using TormeRa.Controls;
using TormeRa.DocumentDescription;
using TormeRa.Infractructure;
using TormeRa.Infractructure.ExternalActivation;
using TormeRa.Interop;
using TormeRa.Reader;
using TormeRa.Settings;
using TormeRa.SpeechRead;
using TormeRa.ViewModels;
using Range = TormeRa.Interop.Range;

namespace TormeRa.Pages
{
    public partial class DocumentPage : Page, IDocumentPage, IKeyProcessor
    {
        private const double c_leftPanelWidth = 300.0;
        private const double c_bookmarkToastSeconds = 2.0;

        private static readonly AnnotationType?[] s_noteTypes = { null, AnnotationType.Bookmark, AnnotationType.Highlight, AnnotationType.Note };

        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        private readonly ViewModelLocator m_locator;
        private readonly ReaderViewModel m_viewModel;
        private readonly DocPageLeftPanelController m_leftPanelController = new DocPageLeftPanelController();
        private readonly ToggleButton[] m_zoomModeButtons;
        private readonly DispatcherTimer m_bookmarkToastTimer;
        private readonly SpeechReader m_speechReader = new SpeechReader();

        private DocumentLibraryItem m_libraryItem;
        private DocPageLeftPanel? m_activeLeftPanel;
        private bool m_isTocSelectionSuspended;
        private bool m_isResettingNotes;
        private bool m_isMouseDown;
        private bool m_isSelecting;
        private Point m_mouseDownPoint;
        private Point m_selectionStart;
        private Point m_selectionEnd;

        public DocumentPage()
        {
            InitializeComponent();

            m_locator = (ViewModelLocator)Application.Current.FindResource("viewModelLocator");
            m_viewModel = m_locator.ReaderViewModel;
            m_viewModel.DocumentPage = this;
            DataContext = m_viewModel;

            m_viewModel.ClearSelectionRequested += OnClearSelectionRequested;
            m_viewModel.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == "SelectedRectangles")
                {
                    PlaceSelectionThumbs();
                }
            };

            // Reading aloud: the view model asks, the speech reader speaks.
            m_viewModel.RequestReadText += (sender, text) => m_speechReader.Read(text);
            m_viewModel.RequestSynthesizerAction += (sender, action) => m_speechReader.ApplyAction(action);
            m_speechReader.ReadingFinished += (sender, e) => m_viewModel.StopReadingText();

            ImageScrollViewer.KeyProcessor = this;
            ImageScrollViewer.AddHandler(ScrollBar.ScrollEvent, new System.Windows.Controls.Primitives.ScrollEventHandler(OnScrollBarScroll), true);

            SolidColorBrush selectedBrush = SystemColors.HighlightBrush;
            m_leftPanelController.AddLeftPanelItem(DocPageLeftPanel.Contents, new GridLeftPanelItem(ContentsPanel, ContentsButtonBorder, LeftPanelTitle, "DocPageContentsTitle", selectedBrush));
            m_leftPanelController.AddLeftPanelItem(DocPageLeftPanel.Notes, new GridLeftPanelItem(NotesPanel, NotesButtonBorder, LeftPanelTitle, "DocPageNotesTitle", selectedBrush));
            m_leftPanelController.AddLeftPanelItem(DocPageLeftPanel.Search, new GridLeftPanelItem(SearchPanel, SearchButtonBorder, LeftPanelTitle, "DocPageSearchTitle", selectedBrush));
            m_leftPanelController.AddLeftPanelItem(DocPageLeftPanel.References, new GridLeftPanelItem(ReferencesPanel, ReferencesButtonBorder, LeftPanelTitle, "DocPageReferencesTitle", selectedBrush));
            m_leftPanelController.AddLeftPanelItem(DocPageLeftPanel.BookInfo, new StackPanelLeftPanelItem(BookInfoPanel, BookInfoButtonBorder, LeftPanelTitle, "DocPageBookInfoTitle", selectedBrush));

            // Indexed by ZoomModes
            m_zoomModeButtons = new[] { FitToPageButton, FitToWidthButton, ZoomLevel0Button, ZoomLevel1Button, ZoomLevel2Button, ZoomLevel3Button };

            m_bookmarkToastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(c_bookmarkToastSeconds) };
            m_bookmarkToastTimer.Tick += (sender, e) =>
            {
                m_bookmarkToastTimer.Stop();
                BookmarkToast.Visibility = Visibility.Collapsed;
            };

            ResetNoteType();
        }

        #region IDocumentPage

        public DateTime? BookReadingStartTime { get; private set; }

        public Window ContainingWindow => Window.GetWindow(this) ?? Application.Current.MainWindow;

        public ScrollViewer ScrollViewerControl => ImageScrollViewer;

        public int SelectedNoteIndex => NotesListBox.SelectedIndex;

        /// <summary>
        /// The room the page image may take: the scroll viewer less the image margin, or the window
        /// while the page has not been laid out yet (a book opens before the page is shown).
        /// </summary>
        public Size ImageDrawingAreaSize
        {
            get
            {
                FrameworkElement area = ImageScrollViewer.ActualWidth > 0 ? (FrameworkElement)ImageScrollViewer : ContainingWindow;
                Thickness margin = ImageContainer.Margin;
                return new Size(Math.Max(area.ActualWidth - margin.Left - margin.Right, 1.0),
                                Math.Max(area.ActualHeight - margin.Top - margin.Bottom, 1.0));
            }
        }

        public bool ShowScrollBar
        {
            set
            {
                ShowHorizontalScrollBar = value;
                ShowVerticalScrollBar = value;
            }
        }

        public bool ShowHorizontalScrollBar
        {
            set { ImageScrollViewer.HorizontalScrollBarVisibility = value ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden; }
        }

        public bool ShowVerticalScrollBar
        {
            set { ImageScrollViewer.VerticalScrollBarVisibility = value ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden; }
        }

        public bool IsZoomInButtonEnabled
        {
            set { ZoomInButton.IsEnabled = value; }
        }

        public bool IsZoomOutButtonEnabled
        {
            set { ZoomOutButton.IsEnabled = value; }
        }

        public void ForceLayout()
        {
            PageImage.InvalidateVisual();
            UpdateLayout();
        }

        public void UpdateZoomModeCheck(ZoomModes? previousZoomMode, ZoomModes? newZoomMode)
        {
            if (previousZoomMode.HasValue)
            {
                m_zoomModeButtons[(int)previousZoomMode.Value].IsChecked = false;
            }
            if (newZoomMode.HasValue)
            {
                m_zoomModeButtons[(int)newZoomMode.Value].IsChecked = true;
            }
        }

        public void InvalidateSelection()
        {
            SelectionStartThumb.Visibility = Visibility.Collapsed;
            SelectionEndThumb.Visibility = Visibility.Collapsed;
            PageImage.InvalidateVisual();
        }

        public void UpdateLocationSliderPosition(double position)
        {
            // The view model ignores the next slider change; an unchanged value raises none.
            if (LocationSlider.Value == position)
            {
                m_viewModel.UpdateBookPosition(position);
            }
            else
            {
                LocationSlider.Value = position;
            }
        }

        public void ChangeImageContainerMargin(int? newMargin)
        {
            ImageContainer.Margin = new Thickness(newMargin ?? 0);
        }

        public void ResetNoteType()
        {
            m_isResettingNotes = true;
            NoteTypeComboBox.SelectedIndex = 0;
            NoteOrderComboBox.SelectedIndex = (int)AnnotationOrder.ByLocation;
            m_isResettingNotes = false;
        }

        public void ChangeBackgroundColor(Color color)
        {
            Background = new SolidColorBrush(color);
        }

        public void ShowSearchResultsList(bool listNotEmpty, bool showMoreButton)
        {
            SearchResultsListBox.Visibility = listNotEmpty ? Visibility.Visible : Visibility.Collapsed;
            NoSearchResultsTextBlock.Visibility = listNotEmpty ? Visibility.Collapsed : Visibility.Visible;
            MoreSearchResultsButton.Visibility = showMoreButton ? Visibility.Visible : Visibility.Collapsed;
        }

        public void ShowZoomButtons(bool showButtons)
        {
            ZoomPanel.Visibility = showButtons ? Visibility.Visible : Visibility.Collapsed;
        }

        public void EnlargeFontSize()
        {
            ChangeFontSize(FontSizeZoomManager.FontSizeDelta);
        }

        public void DecreaseFontSize()
        {
            ChangeFontSize(-FontSizeZoomManager.FontSizeDelta);
        }

        public void DisplayBookmarkToast(string pageNum)
        {
            BookmarkToastPage.Text = pageNum;
            BookmarkToast.Visibility = Visibility.Visible;
            m_bookmarkToastTimer.Stop();
            m_bookmarkToastTimer.Start();
        }

        public void SetScrollViewerBackground(SolidColorBrush backgroundBrush)
        {
            ImageScrollViewer.Background = backgroundBrush;
        }

        public void SuspendTableOfContentsSelection()
        {
            m_isTocSelectionSuspended = true;
        }

        public void ResumeTableOfContentsSelection()
        {
            m_isTocSelectionSuspended = false;
        }

        public void DisplayBackButton(int? backButtonPage)
        {
            BackPageNumber.Text = backButtonPage.HasValue ? backButtonPage.Value.ToString() : string.Empty;
            BackPageButton.Visibility = backButtonPage.HasValue ? Visibility.Visible : Visibility.Collapsed;
        }

        public void SetNetworkStatus(bool available)
        {
            OfflineTextBlock.Visibility = available ? Visibility.Collapsed : Visibility.Visible;
        }

        #endregion

        /// <summary>
        /// Opens a book: the previous one is saved and unloaded, the new one shows its last-read
        /// page, or the location of the link that asked for it.
        /// </summary>
        public async Task<bool> OpenLibraryItem(DocumentLibraryItem docLibraryItem)
        {
            log.Info("OpenLibraryItem: " + docLibraryItem.Name);
            m_viewModel.StopReadingTextCommand.Execute(null);
            m_viewModel.DisablePositionChanges();
            m_viewModel.SaveLastReadPosition();
            m_viewModel.UnloadBook();
            m_libraryItem = null;
            BookReadingStartTime = null;
            DisplayBackButton(null);

            if (!await m_viewModel.CreateDocument(docLibraryItem))
            {
                return false;
            }

            m_libraryItem = docLibraryItem;
            m_viewModel.ApplyFontSizeSetting();
            m_viewModel.NavigateToLastReadPosition();
            m_viewModel.SaveFirstReadDate();
            ApplyExternalActivationLocation();
            m_viewModel.UpdateScrollBarVisibility();
            NoSearchResultsTextBlock.Visibility = Visibility.Collapsed;
            MoreSearchResultsButton.Visibility = Visibility.Collapsed;
            BookReadingStartTime = DateTime.UtcNow;
            return true;
        }

        /// <summary>
        /// Full screen keeps the command bar (its button leaves full screen) and hides the side panel.
        /// </summary>
        public void EnterFullScreen()
        {
            LeftPanelButtons.Visibility = Visibility.Collapsed;
            LeftPanel.Visibility = Visibility.Collapsed;
        }

        public void ExitFullScreen()
        {
            LeftPanelButtons.Visibility = Visibility.Visible;
            LeftPanel.Visibility = Visibility.Visible;
        }

        public bool ProcessKey(Key key)
        {
            // Keys typed in a text box (search) are not page turns.
            if (m_libraryItem == null || Keyboard.FocusedElement is TextBoxBase)
            {
                return false;
            }
            return m_viewModel.ProcessCursorKey(key);
        }

        /// <summary>
        /// A tormera:// link names a location or a page; it applies once, to the book it opens.
        /// </summary>
        public void ApplyExternalActivationLocation()
        {
            ExternalActivationLocation location = App.Instance.ExternalActivationLocation;
            App.Instance.ExternalActivationLocation = null;
            if (location == null)
            {
                return;
            }

            if (location.Page.HasValue)
            {
                m_viewModel.GoToHumanReadablePage(location.Page.Value);
            }
            else if (!string.IsNullOrEmpty(location.Location))
            {
                m_viewModel.GoToCfi(location.Location, true);
            }
        }

        private void ChangeFontSize(int delta)
        {
            DocumentSettings settings = m_libraryItem.TypeCharacteristics.CreateSettingsObject(m_viewModel, this);
            settings.ChangeFontSize(UserSettings.Instance.FontSizeSetting.Setting + delta);
            UserSettings.Instance.Save();
        }

        #region Page events

        private void OnPageLoaded(object sender, RoutedEventArgs e)
        {
            if (m_libraryItem == null)
            {
                return;
            }
            if (BookReadingStartTime == null)
            {
                BookReadingStartTime = DateTime.UtcNow;
            }
            App.SetWindowTitleBar(m_viewModel.Title);
            ImageScrollViewer.Focus();
        }

        private void OnPageUnloaded(object sender, RoutedEventArgs e)
        {
            m_viewModel.StopReadingTextCommand.Execute(null);
            m_viewModel.SaveLastReadPosition();
            BookReadingStartTime = null;
            App.ResetWindowTitleBar();
        }

        private void OnLibraryClick(object sender, RoutedEventArgs e)
        {
            NavigationServiceHelper.Navigate(App.Instance.LibraryPage);
        }

        private void OnSettingsClick(object sender, RoutedEventArgs e)
        {
            if (m_libraryItem == null)
            {
                return;
            }
            m_libraryItem.TypeCharacteristics.CreateSettingsObject(m_viewModel, this).OpenSettingsDialog(this);
        }

        private void OnFullScreenClick(object sender, RoutedEventArgs e)
        {
            App.Instance.ToggleFullScreen();
        }

        private void OnLocationClick(object sender, RoutedEventArgs e)
        {
            if (m_libraryItem == null)
            {
                return;
            }
            new LocationDialogBox(m_viewModel) { Owner = ContainingWindow }.ShowDialog();
        }

        private void OnLocationSliderValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (m_libraryItem != null)
            {
                m_viewModel.UpdateBookPosition(e.NewValue);
            }
        }

        #endregion

        #region Page image: keys, wheel, clicks and selection

        private void OnImageScrollViewerSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (m_libraryItem != null)
            {
                m_viewModel.ResizeImage();
                m_viewModel.UpdateScrollBarVisibility();
            }
        }

        /// <summary>
        /// Ctrl turns the wheel into zoom; otherwise the document type decides.
        /// </summary>
        private void OnImagePreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (m_libraryItem == null)
            {
                return;
            }
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                if (e.Delta > 0)
                {
                    m_viewModel.PerformZoomIn(1);
                }
                else
                {
                    m_viewModel.PerformZoomOut(1);
                }
                e.Handled = true;
                return;
            }
            m_viewModel.ProcessMouseWheel(e);
        }

        private void OnScrollBarScroll(object sender, ScrollEventArgs e)
        {
            var scrollBar = e.OriginalSource as ScrollBar;
            if (m_libraryItem == null || scrollBar == null || scrollBar.Orientation != Orientation.Vertical)
            {
                return;
            }
            if (e.ScrollEventType == ScrollEventType.SmallIncrement || e.ScrollEventType == ScrollEventType.SmallDecrement)
            {
                m_viewModel.ProcessScrollButtonPress(e.ScrollEventType == ScrollEventType.SmallIncrement);
            }
        }

        private void OnPageImageMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (m_libraryItem == null)
            {
                return;
            }
            ImageScrollViewer.Focus();
            Point position = e.GetPosition(PageImage);

            if (e.ClickCount == 2)
            {
                m_viewModel.RemoveTextSelection();
                using (Location location = m_viewModel.HitTest(position.X, position.Y))
                {
                    m_viewModel.SelectWord(location);
                }
                Rect[] rectangles = m_viewModel.SelectedRectangles;
                if (rectangles != null && rectangles.Length > 0)
                {
                    m_selectionStart = rectangles[0].TopLeft + new Vector(1, 1);
                    m_selectionEnd = rectangles[rectangles.Length - 1].BottomRight - new Vector(1, 1);
                }
                e.Handled = true;
                return;
            }

            m_mouseDownPoint = position;
            m_isMouseDown = true;
            m_isSelecting = false;
            PageImage.CaptureMouse();
        }

        private void OnPageImageMouseMove(object sender, MouseEventArgs e)
        {
            if (m_libraryItem == null)
            {
                return;
            }
            Point position = e.GetPosition(PageImage);

            if (!m_isMouseDown || e.LeftButton != MouseButtonState.Pressed)
            {
                PageImage.Cursor = m_viewModel.IsPointInLinkBox(position) ? Cursors.Hand : null;
                return;
            }

            if (!m_isSelecting
                && Math.Abs(position.X - m_mouseDownPoint.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(position.Y - m_mouseDownPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            m_isSelecting = true;
            m_selectionStart = m_mouseDownPoint;
            m_selectionEnd = position;
            SelectBetween(m_selectionStart, m_selectionEnd);
        }

        private void OnPageImageMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!m_isMouseDown)
            {
                return;
            }
            m_isMouseDown = false;
            PageImage.ReleaseMouseCapture();

            if (m_isSelecting)
            {
                return;
            }

            // A plain click drops a selection, or else goes to the document (links).
            if (m_viewModel.SelectedRectangles != null)
            {
                m_viewModel.ClearSelection();
                return;
            }
            m_viewModel.ProcessMouseClick(e.GetPosition(PageImage));
        }

        private void OnSelectionThumbDragDelta(object sender, DragDeltaEventArgs e)
        {
            Point position = Mouse.GetPosition(PageImage);
            if (sender == SelectionStartThumb)
            {
                m_selectionStart = position;
            }
            else
            {
                m_selectionEnd = position;
            }
            SelectBetween(m_selectionStart, m_selectionEnd);
        }

        private void SelectBetween(Point start, Point end)
        {
            Location beginning = m_viewModel.HitTest(start.X, start.Y);
            Location finish = m_viewModel.HitTest(end.X, end.Y);
            if (NativeCommandExecutor.Instance.CompareLocations(beginning, finish) > 0)
            {
                Location swap = beginning;
                beginning = finish;
                finish = swap;
            }

            m_viewModel.RemoveTextSelection();
            m_viewModel.SelectText(new Range(beginning, finish));
        }

        private void PlaceSelectionThumbs()
        {
            Rect[] rectangles = m_viewModel.SelectedRectangles;
            if (rectangles == null || rectangles.Length == 0)
            {
                InvalidateSelection();
                return;
            }

            Rect first = rectangles[0];
            Rect last = rectangles[rectangles.Length - 1];
            Canvas.SetLeft(SelectionStartThumb, first.Left - SelectionStartThumb.Width);
            Canvas.SetTop(SelectionStartThumb, first.Top - SelectionStartThumb.Height);
            Canvas.SetLeft(SelectionEndThumb, last.Right);
            Canvas.SetTop(SelectionEndThumb, last.Bottom);
            SelectionStartThumb.Visibility = Visibility.Visible;
            SelectionEndThumb.Visibility = Visibility.Visible;
        }

        private void OnClearSelectionRequested(object sender, EventArgs e)
        {
            m_viewModel.RemoveTextSelection();
            InvalidateSelection();
        }

        #endregion

        #region Side panel

        private void OnLeftPanelButtonClick(object sender, RoutedEventArgs e)
        {
            var panel = (DocPageLeftPanel)((FrameworkElement)sender).Tag;

            // A second click on the open section closes the panel.
            m_activeLeftPanel = m_activeLeftPanel == panel ? (DocPageLeftPanel?)null : panel;
            m_leftPanelController.ActivateItem(m_activeLeftPanel);
            LeftPanelColumn.Width = new GridLength(m_activeLeftPanel == null ? 0.0 : c_leftPanelWidth);

            if (m_activeLeftPanel == DocPageLeftPanel.Search)
            {
                SearchTextBox.Focus();
            }
        }

        private void OnTocSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var item = e.NewValue as TocTreeViewItem;
            if (m_isTocSelectionSuspended || item == null || item.TocItem.Location == null || m_libraryItem == null)
            {
                return;
            }
            m_viewModel.NavigateToLocation(item.TocItem.Location, true);
        }

        private void OnNoteTypeSelected(object sender, SelectionChangedEventArgs e)
        {
            if (m_isResettingNotes || m_libraryItem == null || NoteTypeComboBox.SelectedIndex < 0)
            {
                return;
            }
            m_viewModel.ChangeNoteType(s_noteTypes[NoteTypeComboBox.SelectedIndex]);
        }

        private void OnNoteOrderSelected(object sender, SelectionChangedEventArgs e)
        {
            if (m_isResettingNotes || m_libraryItem == null || NoteOrderComboBox.SelectedIndex < 0)
            {
                return;
            }
            m_viewModel.ChangeNoteOrder((AnnotationOrder)NoteOrderComboBox.SelectedIndex);
        }

        private void OnNoteDoubleClick(object sender, MouseButtonEventArgs e)
        {
            (NotesListBox.SelectedItem as AnnotationListBoxItem)?.GoTo();
        }

        private void OnExportNotesClick(object sender, RoutedEventArgs e)
        {
            if (m_libraryItem == null || !m_viewModel.AreThereExportableNotes())
            {
                return;
            }

            var saveFileDialog = new SaveFileDialog
            {
                FileName = string.Join("_", m_viewModel.Title.Split(Path.GetInvalidFileNameChars())) + ".txt",
                DefaultExt = ".txt",
                Filter = App.GetString("ExportAnnotationFileDialogFilter")
            };
            if (saveFileDialog.ShowDialog(ContainingWindow) == true)
            {
                m_viewModel.ExportAnnotationFile(saveFileDialog.FileName);
            }
        }

        private void OnSearchClick(object sender, RoutedEventArgs e)
        {
            StartSearch();
        }

        private void OnSearchTextBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                StartSearch();
                e.Handled = true;
            }
        }

        private void StartSearch()
        {
            if (m_libraryItem == null || string.IsNullOrWhiteSpace(SearchTextBox.Text) || m_viewModel.IsCurrentlySearching())
            {
                return;
            }
            m_viewModel.Search(SearchTextBox.Text);
        }

        private void OnMoreSearchResultsClick(object sender, RoutedEventArgs e)
        {
            if (m_libraryItem == null || m_viewModel.IsCurrentlySearching())
            {
                return;
            }
            m_viewModel.FindMoreSearchHits();
        }

        private void OnSearchResultSelected(object sender, SelectionChangedEventArgs e)
        {
            m_viewModel.NavigateToSearchResult(SearchResultsListBox.SelectedIndex);
        }

        private void OnCopySelectedReferencesClick(object sender, RoutedEventArgs e)
        {
            var referencesList = m_viewModel.ReferencesListViewModel;
            if (!referencesList.CheckCopyToClipboardSelectedReferences())
            {
                return;
            }

            var dialogBox = new CopyReferencesToClipboardOptionsDialogBox { Owner = ContainingWindow };
            if (dialogBox.ShowDialog() == true)
            {
                referencesList.AreExcerptsSelected = dialogBox.AreExcerptsSelected;
                referencesList.AreCitationsSelected = dialogBox.AreCitationsSelected;
                referencesList.AreReferencesSelected = dialogBox.AreReferencesSelected;
                referencesList.CopyToClipboardSelectedCommand.Execute(null);
            }
        }

        private void OnAllReferencesClick(object sender, RoutedEventArgs e)
        {
            new ReferencesDialogBox(m_viewModel) { Owner = ContainingWindow }.ShowDialog();
        }

        private void OnReturnBookClick(object sender, RoutedEventArgs e)
        {
            bool? wantsToReturnLoan = new ConfirmationDialogBox(ConfirmationDialogs.Return) { Owner = ContainingWindow }.ShowDialog();
            if (wantsToReturnLoan != true)
            {
                return;
            }

            if (m_viewModel.ReturnBook())
            {
                App.DisplaySimpleMessage("LoanedBookMessageTitle", "LoanedBookSuccessfullyReturned");
                RemoveOpenBook();
            }
            else
            {
                App.DisplaySimpleMessage("LoanedBookMessageTitle", "FailedToReturnLoanedBook");
            }
        }

        private void OnDeleteBookClick(object sender, RoutedEventArgs e)
        {
            bool? wantsToDelete = new ConfirmationDialogBox(ConfirmationDialogs.Delete) { Owner = ContainingWindow }.ShowDialog();
            if (wantsToDelete == true)
            {
                RemoveOpenBook();
            }
        }

        /// <summary>
        /// The library deletes the book: it unloads the reader, drops the item and its files.
        /// </summary>
        private void RemoveOpenBook()
        {
            DocumentLibraryItem libraryItem = m_libraryItem;
            m_viewModel.StopReadingTextCommand.Execute(null);
            m_viewModel.DisablePositionChanges();
            m_libraryItem = null;
            m_locator.LibraryViewModel.DeleteBook(libraryItem);
            NavigationServiceHelper.Navigate(App.Instance.LibraryPage);
        }

        #endregion
    }
}
