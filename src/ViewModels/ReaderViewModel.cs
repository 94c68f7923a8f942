/*
 * Drives the reader page. It turns user commands and page events into calls on the document and
 * its page manager, and publishes the results as bindable properties. CreateDocument is the point
 * where the loaded library item, the zoom manager, the page manager and the position tracker get
 * set. Most other members read these without checking, so they need a successful CreateDocument
 * and no UnloadBook or DeleteBook since. Text selection, the fetched note array and the note
 * filter and order are shared state: commands read them and many actions refresh them. Search
 * results are gathered on the native executor, with a lock-guarded flag to track whether a search
 * is running.
 */
using TormeRa.Include;
using TormeRa.Pages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using TormeRa.Settings;
using NLog;
using TormeRa.Interop;
using K=TormeRa;
using TormeRa.DocumentDescription;
using TormeRa.Infractructure;
using TormeRa.Infractructure.References;
using TormeRa.Lanvovex;
using TormeRa.Reader;
using TormeRa.Controls;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Media;

namespace TormeRa.ViewModels
{
    /// <summary>
    /// Most members here dereference the library item, zoom manager or page manager directly, so
    /// they are only usable between a successful CreateDocument and the next UnloadBook or
    /// DeleteBook.
    /// </summary>
    public class ReaderViewModel : ViewModelDoc
    {
        /// <summary>
        /// Each command is built once in the constructor and exposed through a read-only property
        /// in the Event Handler region; the command objects themselves are not replaced later.
        /// </summary>
        private readonly ICommand m_nextScreenCommand;
        private readonly ICommand m_previousScreenCommand;
        private readonly ICommand m_createBookmarkCommand;
        private readonly ICommand m_fitToWidthCommand;
        private readonly ICommand m_fitToPageCommand;
        private readonly ICommand m_zoomCommand;
        private readonly ICommand m_defineCommand;
        private readonly ICommand m_highlightYellowCommand;
        private readonly ICommand m_highlightPurpleCommand;
        private readonly ICommand m_highlightGreenCommand;
        private readonly ICommand m_highlightPinkCommand;
        private readonly ICommand m_highlightBlueCommand;
        private readonly ICommand m_noteCommand;
        private readonly ICommand m_referenceCommand;
        private readonly ICommand m_copyCommand;
        private readonly ICommand m_editNoteCommand;
        private readonly ICommand m_deleteNoteCommand;
        private readonly ICommand m_shareNoteCommand;
        private readonly ICommand m_zoomInCommand;
        private readonly ICommand m_zoomOutCommand;
        private readonly ICommand m_backPageCommand;
        private readonly ICommand m_readAloudCommand;
        private readonly ICommand m_playReadTextCommand;
        private readonly ICommand m_pauseReadingTextCommand;
        private readonly ICommand m_stopReadingTextCommand;

        /// <summary>
        /// Stays null until CreateDocument succeeds and goes back to null in DeleteBook and
        /// UnloadBook; many display properties return empty values while it is null.
        /// </summary>
        private DocumentLibraryItem m_libraryItem;
        /// <summary>
        /// The live selection set by SelectText; its presence is what enables the note, reference,
        /// highlight, copy and define commands, and RemoveTextSelection or
        /// RemoveSelectionAndHighlight dispose it and set it back to null.
        /// </summary>
        private SelectedText m_selectedText;
        /// <summary>
        /// Built in CreateDocument over the page manager; UpdateLocationIndicators suppresses its
        /// changes briefly each time the slider is moved from code.
        /// </summary>
        private DocumentPosition m_documentPosition;
        /// <summary>
        /// Filter for the notes list; null means every annotation type, and CreateDocument resets
        /// it to null.
        /// </summary>
        private AnnotationType? m_currentlyShowingNoteType;
        /// <summary>
        /// Sort order for the notes list; CreateDocument resets it to ByLocation.
        /// </summary>
        private AnnotationOrder m_currentlyShowingNoteOrder;
        /// <summary>
        /// Rebuilt from Document.TOCItems in CreateDocument and RecreateDocument; TocItems hands
        /// out a copy.
        /// </summary>
        private readonly List<TocTreeViewItem> m_tocItems = new List<TocTreeViewItem>();
        /// <summary>
        /// Last filtered and ordered fetch from the annotation file. Positions in it match
        /// DocumentPage.SelectedNoteIndex, so it is refetched after each add, delete, filter
        /// change, order change and AnnotationsUpdate event.
        /// </summary>
        private Annotation[] m_notes;
        /// <summary>
        /// Replaced by RefreshPermissions each time an action consumes a permission, so
        /// BookPermissionDescriptions reflects current counts.
        /// </summary>
        private PermissionSet m_permissionSet;
        /// <summary>
        /// Null until CreateDocument; the previous instance is handed to CreateZoomManager so the
        /// content type can decide what to reuse.
        /// </summary>
        private ZoomManager m_zoomManager;
        /// <summary>
        /// At most one live query; a new Search disposes the previous one, and CreateDocument
        /// disposes it and sets it to null.
        /// </summary>
        private SearchQuery m_searchQuery;
        /// <summary>
        /// Used both as the lock object and as the holder of the in-progress flag for search.
        /// </summary>
        private SearchGuard m_searchGuard;
        private Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Cached on first use of the GraphApi property.
        /// </summary>
        private GraphApi graphApiOps;
        /// <summary>
        /// Backing fields for the read-aloud button states; the command behaviors below set all
        /// three together.
        /// </summary>
        private bool _canPlayReadingText;
        private bool _canPauseReadingText;
        private bool _canStopReadingText;
        private bool _areReferencesSupported;
        private ReferencesListViewModel m_referencesListViewModel;
        private bool _isInternetAvailable;

        /// <summary>
        /// Raised after most commands so the page can drop its visual selection.
        /// </summary>
        public event EventHandler ClearSelectionRequested;
        /// <summary>
        /// Carries the text of the current page to whoever speaks it.
        /// </summary>
        public event EventHandler<string> RequestReadText;
        /// <summary>
        /// Carries play, pause or stop requests for the speech synthesizer.
        /// </summary>
        public event EventHandler<SynthesizerAction> RequestSynthesizerAction;

        /// <summary>
        /// Set from outside; CreateDocument and most commands call into it, so it must be assigned
        /// before those run.
        /// </summary>
        public IDocumentPage DocumentPage { get; set; }
        /// <summary>
        /// Becomes true only inside CreateDocument, after the page manager and position tracker
        /// exist; no member of this class sets it back to false.
        /// </summary>
        public bool IsDocumentLoaded { get; private set; }
        public override bool IsInternetAvailable
        {
            get { return _isInternetAvailable; }
            set { SetProperty(ref _isInternetAvailable, value); }
        }

        public DocumentPageManager DocumentPageManager { get; private set; }

        /// <summary>
        /// Created with the view model and initialized in CreateDocument, where a failed
        /// initialization is logged and does not stop loading.
        /// </summary>
        public ReferencesService ReferencesService { get; } = new ReferencesService();

        /// <summary>
        /// The flag is set on the caller's thread, while the page update is queued with BeginInvoke
        /// so it runs on the UI dispatcher whatever thread calls this.
        /// </summary>
        public void SetNetworkStatus(bool available)
        {
            this.IsInternetAvailable = available;

            if (this.DocumentPage != null)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() => { this.DocumentPage.SetNetworkStatus(available); }));
            }
        }

        /// <summary>
        /// Starts with no library item, so commands whose CanExecute checks the item report false
        /// until CreateDocument runs. It also subscribes to the document's UpdateImage event so
        /// size changes reach bindings.
        /// </summary>
        public ReaderViewModel(Document doc, ViewModelLocator locator)
            : base(doc, locator)
        {
            IsDocumentLoaded = false;
            m_zoomManager = null;
            m_searchGuard = new SearchGuard();
            m_referencesListViewModel = new ReferencesListViewModel(this);

            // Navigation, bookmark, delete and read-aloud commands report true from CanExecute;
            // any guard they need lives inside the method.
            m_nextScreenCommand = new RelayCommand(PerformNextScreen, () => true);
            m_previousScreenCommand = new RelayCommand(PerformPreviousScreen, () => true);
            m_createBookmarkCommand = new RelayCommand(PerformCreateBookmark, () => true);
            // The zoom commands are enabled only when an item is loaded and its type
            // characteristics allow zooming.
            m_fitToPageCommand = new RelayCommand(PerformFitToPage, () => m_libraryItem != null && m_libraryItem.TypeCharacteristics.IsZoomAllowed);
            m_fitToWidthCommand = new RelayCommand(PerformFitToWidth, () => m_libraryItem != null && m_libraryItem.TypeCharacteristics.IsZoomAllowed);
            m_zoomCommand = new RelayCommand<string>(PerformZoom, str => m_libraryItem != null && m_libraryItem.TypeCharacteristics.IsZoomAllowed);
            // Define and Copy share IsCopyAllowed, which checks only that a selection exists.
            m_defineCommand = new RelayCommand(PerformDefineCommand, IsCopyAllowed);
            m_noteCommand = new RelayCommand(PerformNoteCommand, () => m_selectedText != null);
            m_referenceCommand = new RelayCommand(PerformReferenceCommand, () => m_selectedText != null);
            m_highlightYellowCommand = new RelayCommand(PerformHighlightYellowCommand, () => m_selectedText != null);
            m_highlightPurpleCommand = new RelayCommand(PerformHighlightPurpleCommand, () => m_selectedText != null);
            m_highlightGreenCommand = new RelayCommand(PerformHighlightGreenCommand, () => m_selectedText != null);
            m_highlightPinkCommand = new RelayCommand(PerformHighlightPinkCommand, () => m_selectedText != null);
            m_highlightBlueCommand = new RelayCommand(PerformHighlightBlueCommand, () => m_selectedText != null);
            m_copyCommand = new RelayCommand(PerformCopyCommand, IsCopyAllowed);
            // Edit and Share depend on which note is selected in the page's list, checked through
            // the predicates below.
            m_editNoteCommand = new RelayCommand(PerformEditNoteCommand, IsEditableNoteSelected);
            m_deleteNoteCommand = new RelayCommand(PerformDeleteNoteCommand, () => true);
            m_shareNoteCommand = new RelayCommand(PerformShareNoteCommand, IsShareableNoteSelected);
            m_zoomInCommand = new RelayCommand(PerformZoomIn, () => m_libraryItem != null && m_libraryItem.TypeCharacteristics.IsZoomAllowed);
            m_zoomOutCommand = new RelayCommand(PerformZoomOut, () => m_libraryItem != null && m_libraryItem.TypeCharacteristics.IsZoomAllowed);
            m_backPageCommand = new RelayCommand(PerformBackPageCommand, () => true);
            m_readAloudCommand = new RelayCommand(ReadAloudCommandBehavior, () => true);
            m_playReadTextCommand = new RelayCommand(PlayReadTextCommandBehavior, () => true);
            m_pauseReadingTextCommand = new RelayCommand(PauseReadTextCommandBehavior, () => true);
            m_stopReadingTextCommand = new RelayCommand(StopReadTextCommandBehavior, () => true);
            // Goes through the ScaleFactor setter, so the document's scale is reset to 1:1 and a
            // change notification is raised.
            ScaleFactor = new Point(1.0, 1.0);

            doc.UpdateImage += UpdateImage;
        }

        public bool IsZoomAllowed
        {
            // Reads the loaded item directly, so it is only meaningful after CreateDocument.
            get { return m_libraryItem.TypeCharacteristics.IsZoomAllowed; }
        }

        public bool IsCopyAllowed()
        {
            // Any selection counts; the type of content is not checked here.
            return m_selectedText != null;
        }

        private void PerformNextScreen()
        {
            // Location indicators are refreshed only when the page manager reports that the screen
            // actually moved, so at the last screen nothing is re-notified.
            log.Info("Command> PerformNextScreen");
            if (DocumentPageManager.NextScreen())
                UpdateLocationIndicators();
        }

        private void PerformPreviousScreen()
        {
            log.Info("Command> PerformPreviousScreen");
            if (DocumentPageManager.PreviousScreen())
                UpdateLocationIndicators();
        }

        public async void PerformCreateBookmark()
        {
            // A bookmark is an annotation with a null range and content "Bookmark". Its surface
            // info covers the whole page size with no rectangles, and the toast is shown before
            // the await that stores it.
            log.Info("Command> PerformCreateBookmark");
            var surfaceInfo = GetSelectionSurfaceInfo(Width, Height, null);
            Annotation newAnnotation = Document.CreateAnnotation(null, HighlightColorUtility.LanvovexHighlightYellowColor, surfaceInfo);
            newAnnotation.UpdateContent("Bookmark");
            DocumentPage.DisplayBookmarkToast(newAnnotation.GetHumanReadablePageNumber(this));
            await AddAnnotation(newAnnotation);
        }

        public void PerformFitToWidth()
        {
            // Each zoom entry point raises ClearSelectionRequested first and only then changes the
            // zoom through the zoom manager.
            ClearSelectionRequested?.Invoke(this, new EventArgs());
            log.Info("Command> PerformFitToWidth");
            m_zoomManager.SwitchZoomMode(ZoomModes.FitToWidth);
        }

        public void PerformFitToPage()
        {
            ClearSelectionRequested?.Invoke(this, new EventArgs());
            log.Info("Command> PerformFitToPage");
            m_zoomManager.SwitchZoomMode(ZoomModes.FitToPage);
        }

        public void PerformZoom(string factorStr)
        {
            ClearSelectionRequested?.Invoke(this, new EventArgs());
            log.Info("Command> PerformZoom");
            // The factor string is passed to the zoom manager unparsed.
            m_zoomManager.SwitchZoomLevel(factorStr);
        }

        public void PerformZoomIn()
        {
            ClearSelectionRequested?.Invoke(this, new EventArgs());
            log.Info("Command> PerformZoomIn");
            // The parameterless forms move by one step and are the ones bound to the ZoomIn and
            // ZoomOut commands.
            m_zoomManager.IncreaseZoomLevel(1);
        }

        /// <summary>
        /// Zooms out using a fixed step for each increase/decrease of steps
        /// </summary>
        public void PerformZoomOut(int numberOfSteps)
        {
            // The int and double overloads are chosen by the argument type at the call site, so a
            // literal 1 reaches the step form and 1.0 reaches the scale form.
            ClearSelectionRequested?.Invoke(this, new EventArgs());
            log.Info("Command> PerformZoomInUsingSteps");
            m_zoomManager.DecreaseZoomLevel(numberOfSteps);
        }

        /// <summary>
        /// Zooms in using a fixed step for each increase/decrease of steps
        /// </summary>
        public void PerformZoomIn(int numberOfSteps)
        {
            // Step form of zooming in, forwarded unchanged to the zoom manager.
            ClearSelectionRequested?.Invoke(this, new EventArgs());
            log.Info("Command> PerformZoomOutUsingSteps");
            m_zoomManager.IncreaseZoomLevel(numberOfSteps);
        }

        /// <summary>
        /// Zooms out using a multiplier to scale the step
        /// </summary>
        public void PerformZoomOut(double scale)
        {
            // Scale form of zooming out, forwarded unchanged to the zoom manager.
            ClearSelectionRequested?.Invoke(this, new EventArgs());
            log.Info("Command> PerformZoomInUsingSteps");
            m_zoomManager.DecreaseZoomLevel(scale);
        }

        /// <summary>
        /// Zooms in using a multiplier to scale the step
        /// </summary>
        public void PerformZoomIn(double scale)
        {
            // Scale form of zooming in, forwarded unchanged to the zoom manager.
            ClearSelectionRequested?.Invoke(this, new EventArgs());
            log.Info("Command> PerformZoomOutUsingSteps");
            m_zoomManager.IncreaseZoomLevel(scale);
        }

        public void PerformZoomOut()
        {
            ClearSelectionRequested?.Invoke(this, new EventArgs());
            log.Info("Command> PerformZoomOut");
            // One step out.
            m_zoomManager.DecreaseZoomLevel(1);
        }

        private void PerformDefineCommand()
        {
            // The selected text is read first. Then one Excerpt permission is consumed and
            // permissions are refreshed, so the descriptions update before the dialog opens.
            log.Info("Command> PerformDefineCommand");
            string selection = Document.GetText(m_selectedText.Range);
            m_permissionSet.ConsumePermission(PermissionType.Excerpt);
            RefreshPermissions();

            // Shown modeless with Show, owned by the page's window, so reading can continue while
            // it is open.
            DefineDialogBox defineBox = new DefineDialogBox(selection);
            defineBox.Owner = DocumentPage.ContainingWindow;
            defineBox.Show();

            ClearSelectionRequested?.Invoke(this, new EventArgs());
        }

        private async void PerformHighlightYellowCommand()
        {
            // The annotation is awaited into the annotation file before the selection is turned
            // into a drawn highlight. The same order holds for every color below.
            log.Info("Command> PerformHighlightYellowCommand");
            var surfaceInfo = GetSelectionSurfaceInfo(Width, Height, SelectedRectangles);
            // The range is taken from the current selection, so a selection must exist when the
            // command fires.
            await AddAnnotation(Document.CreateAnnotation(m_selectedText.Range, HighlightColorUtility.LanvovexHighlightYellowColor, surfaceInfo));

            // Does nothing if the selection was cleared while the annotation was being stored.
            RemoveSelectionAndHighlight(HighlightColorUtility.LanvovexHighlightYellowColor);
        }

        private async void PerformHighlightPurpleCommand()
        {
            log.Info("Command> PerformHighlightPurpleCommand");
            var surfaceInfo = GetSelectionSurfaceInfo(Width, Height, SelectedRectangles);
            await AddAnnotation(Document.CreateAnnotation(m_selectedText.Range, HighlightColorUtility.LanvovexHighlightPurpleColor, surfaceInfo));
            RemoveSelectionAndHighlight(HighlightColorUtility.LanvovexHighlightPurpleColor);
        }

        private async void PerformHighlightGreenCommand()
        {
            log.Info("Command> PerformHighlightGreenCommand");
            var surfaceInfo = GetSelectionSurfaceInfo(Width, Height, SelectedRectangles);
            await AddAnnotation(Document.CreateAnnotation(m_selectedText.Range, HighlightColorUtility.LanvovexHighlightGreenColor, surfaceInfo));
            RemoveSelectionAndHighlight(HighlightColorUtility.LanvovexHighlightGreenColor);
        }

        private async void PerformHighlightPinkCommand()
        {
            log.Info("Command> PerformHighlightPinkCommand");
            var surfaceInfo = GetSelectionSurfaceInfo(Width, Height, SelectedRectangles);
            await AddAnnotation(Document.CreateAnnotation(m_selectedText.Range, HighlightColorUtility.LanvovexHighlightPinkColor, surfaceInfo));
            RemoveSelectionAndHighlight(HighlightColorUtility.LanvovexHighlightPinkColor);
        }

        private async void PerformHighlightBlueCommand()
        {
            log.Info("Command> PerformHighlightBlueCommand");
            var surfaceInfo = GetSelectionSurfaceInfo(Width, Height, SelectedRectangles);
            await AddAnnotation(Document.CreateAnnotation(m_selectedText.Range, HighlightColorUtility.LanvovexHighlightBlueColor, surfaceInfo));
            RemoveSelectionAndHighlight(HighlightColorUtility.LanvovexHighlightBlueColor);
        }

        private void PerformNoteCommand()
        {
            // Unlike the highlight commands, nothing is stored here directly; the annotation is
            // handed to the modal dialog.
            log.Info("Command> PerformNoteCommand");
            var surfaceInfo = GetSelectionSurfaceInfo(Width, Height, SelectedRectangles);
            AnnotationDialogBox annotationDialogBox = new AnnotationDialogBox(this, Document.CreateAnnotation(m_selectedText.Range, HighlightColorUtility.LanvovexHighlightYellowColor, surfaceInfo), true);
            annotationDialogBox.Owner = DocumentPage.ContainingWindow;
            annotationDialogBox.ShowDialog();

            // A highlight is drawn only when the dialog reports that it created the note, and it
            // uses the color picked in the dialog. The clear-selection event is raised either way.
            if (annotationDialogBox.IsCreated)
                RemoveSelectionAndHighlight(annotationDialogBox.HighlightColor);
            ClearSelectionRequested?.Invoke(this, new EventArgs());
        }

        private void PerformReferenceCommand()
        {
            // Builds a yellow annotation for the selection and passes it to the modal reference
            // dialog; no highlight is drawn afterwards.
            log.Info("Command> PerformReferenceCommand");
            var surfaceInfo = GetSelectionSurfaceInfo(Width, Height, SelectedRectangles);
            ReferenceDialogBox referenceDialogBox = new ReferenceDialogBox(this, Document.CreateAnnotation(m_selectedText.Range, HighlightColorUtility.LanvovexHighlightYellowColor, surfaceInfo));
            referenceDialogBox.Owner = DocumentPage.ContainingWindow;

            referenceDialogBox.ShowDialog();

            ClearSelectionRequested?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Returns an empty string for anything but PDF. For PDF it builds "PDF;page;width;height"
        /// and, when rectangles are given, appends ";left,top,width,height" for each.
        /// </summary>
        private string GetSelectionSurfaceInfo(double width, double height, Rect[] rectangles)
        {
            if (IsPdf)
            {
                // Invariant culture keeps '.' as the decimal separator on every locale, so a width
                // of 612.5 is written as "612.5".
                string surfaceInfo = $"PDF;{Document.PageManager.CurrentPage.ToString(CultureInfo.InvariantCulture)};{width.ToString(CultureInfo.InvariantCulture)};{height.ToString(CultureInfo.InvariantCulture)}";
                if (rectangles != null)
                    surfaceInfo = rectangles.Aggregate(surfaceInfo, (current, rect) => current + $";{Convert.ToInt32(rect.Left)},{Convert.ToInt32(rect.Top)},{Convert.ToInt32(rect.Width)},{Convert.ToInt32(rect.Height)}");

                return surfaceInfo;
            }
            return string.Empty;
        }

        public void PerformCopyCommand()
        {
            log.Info("Command> PerformCopyCommand");
            // The text is read before the clipboard loop, so the selection must still exist.
            string selection = Document.GetText(m_selectedText.Range);

            // Clipboard.SetData can throw while another process holds the clipboard. Each failure
            // is swallowed and retried after 10 ms, for up to 10 tries, about 100 ms in all.
            int copyToClipboardLoopCount = 0;
            while (copyToClipboardLoopCount < 10)
            {
                try
                {
                    Clipboard.SetData(DataFormats.Text, selection);
                    break;
                }
                catch 
                {
                   //Nothing Here...
                }

                Thread.Sleep(10);
                ++copyToClipboardLoopCount;
            }

            // Reached whether or not a clipboard attempt succeeded, so one Excerpt permission is
            // consumed per copy command.
            m_permissionSet.ConsumePermission(PermissionType.Excerpt);
            RefreshPermissions();

            // The analytics event is recorded only when the loaded item has a book with an id.
            var bookid = this.m_libraryItem.LanvovexBook?.id;
            if (bookid != null)
            {
                App.LanvovexAnalytics.AddCopyEvent(bookid.Value, this.DocumentPageManager.CurrentHumanReadablePage);
            }

            ClearSelectionRequested?.Invoke(this, new EventArgs());
        }

        private void PerformEditNoteCommand()
        {
            log.Info("Command> PerformEditNoteCommand");
            // A negative index means no note is selected in the list; otherwise it indexes
            // m_notes.
            int selectedNote = DocumentPage.SelectedNoteIndex;
            if (selectedNote < 0)
                return;

            Annotation annotationObj = m_notes[selectedNote];
            // Index and HighlightType are saved first because the range is rebuilt next and would
            // lose them.
            int index = annotationObj.CurrentRange.Index;
            HighlightType highlightType = annotationObj.CurrentRange.HighlightType;
            // The range is rebuilt from the stored start and end bookmarks so it matches the
            // current layout, which can differ after a font change reflows text.
            annotationObj.CurrentRange = new Interop.Range(Document.GetLocationFromBookmark(annotationObj.Start), Document.GetLocationFromBookmark(annotationObj.End))
            {
                Index = index,
                HighlightType = highlightType
            };
            SelectedText selection = new SelectedText(annotationObj.CurrentRange, Document);
            // Surface info is recomputed from the rebuilt range's rectangles, so PDF notes record
            // where the text is drawn now.
            annotationObj.SurfaceInfo = GetSelectionSurfaceInfo(Width, Height, selection.Rectangles);

            AnnotationDialogBox annotationDialog = new AnnotationDialogBox(this, annotationObj, false);
            annotationDialog.Owner = DocumentPage.ContainingWindow;

            annotationDialog.ShowDialog();
            // Only raises the notification, so the list items are rebuilt from the existing
            // m_notes array; the array is not refetched here.
            NotifyPropertyChanged("Notes");
        }

        /// <summary>
        /// Does the same as PerformEditNoteCommand for an annotation passed in directly instead of
        /// the list selection.
        /// </summary>
        public void PerformEditNoteSingle(Annotation annotation)
        {
            log.Info("Command> PerformEditNoteSingleCommand");
            int index = annotation.CurrentRange.Index;
            HighlightType highlightType = annotation.CurrentRange.HighlightType;

            annotation.CurrentRange = new Interop.Range(Document.GetLocationFromBookmark(annotation.Start), Document.GetLocationFromBookmark(annotation.End))
            {
                Index = index,
                HighlightType = highlightType
            };
            SelectedText selection = new SelectedText(annotation.CurrentRange, Document);

            annotation.SurfaceInfo = GetSelectionSurfaceInfo(Width, Height, selection.Rectangles);

            AnnotationDialogBox annotationDialog = new AnnotationDialogBox(this, annotation, false);
            annotationDialog.Owner = DocumentPage.ContainingWindow;

            annotationDialog.ShowDialog();
            NotifyPropertyChanged("Notes");
        }

        public async Task DeleteAnnotation(Annotation annotation)
        {
            // After deletion the list is refetched with the current filter and order, so
            // selected-note indexes keep matching.
            await m_libraryItem.AnnotationFile.DeleteAnnotation(annotation);
            m_notes = m_libraryItem.AnnotationFile.GetAnnotations(m_currentlyShowingNoteType, m_currentlyShowingNoteOrder);
            NotifyPropertyChanged("Notes");
        }

        private async void PerformDeleteNoteCommand()
        {
            log.Info("Command> PerformDeleteNoteCommand");
            // A negative index means no selection and the command does nothing.
            int selectedNote = DocumentPage.SelectedNoteIndex;
            if (selectedNote < 0)
                return;

            Annotation annotationObj = m_notes[selectedNote];

            await DeleteAnnotation(annotationObj);
        }

        private void PerformShareNoteCommand()
        {
            log.Info("Command> PerformShareNoteCommand");
            // Connectivity is checked before the selection, so with no connection the message
            // appears even if no note is selected.
            if (!NativeInternetOptions.IsInternetAvailable())
            {
                // Both arguments are resource keys for the title and text of the message.
                App.DisplaySimpleMessage("NoConnectionProblemTitle", "NoConnectionProblemText");
                return;
            }
            int selectedNote = DocumentPage.SelectedNoteIndex;
            if (selectedNote < 0)
                return;

            var annotationObj = m_notes[selectedNote];
            SendToOneNote(annotationObj);
        }

        public void SendToOneNote(Annotation annotation)
        {
            // Section is the item's name and page is the human-readable page of the annotation;
            // citelink is left null.
            GraphNoteInfo noteInfo = new GraphNoteInfo()
            {
                section = m_libraryItem.Name,
                notetext = annotation.Content,
                excerpt = annotation.Excerpt,
                pagename = annotation.GetHumanReadablePageNumber(this), 
                citelink = null,
            };

            // The API instance comes from the lazily cached GraphApi property.
            this.GraphApi.SendNoteToOneNote(noteInfo);
        }

        private void PerformBackPageCommand()
        {
            log.Info("Command> PerformBackPageCommand");
            // Indicators are refreshed unconditionally after the page manager goes back.
            DocumentPageManager.ReturnToBackPage();
            UpdateLocationIndicators();
        }

        private bool IsEditableNoteSelected()
        {
            // The answer depends on the list selection, so the command's enabled state follows
            // what is selected in the notes list.
            int selectedNote = DocumentPage.SelectedNoteIndex;
            if (selectedNote < 0)
            {
                return false;
            }

            Annotation annotationObj = m_notes[selectedNote];
            // Only highlights and notes can be edited; bookmarks and any other type are excluded.
            return (annotationObj != null) && ((annotationObj.Type == AnnotationType.Highlight) || (annotationObj.Type == AnnotationType.Note));
        }

        private bool IsShareableNoteSelected()
        {
            int selectedNote = DocumentPage.SelectedNoteIndex;
            if (selectedNote < 0)
            {
                return false;
            }

            Annotation annotationObj = m_notes[selectedNote];
            // Bookmarks are excluded, and a note needs an excerpt or content to be shared; one
            // with both empty is rejected.
            return (annotationObj != null)
                && (annotationObj.Type != AnnotationType.Bookmark)
                && ((!String.IsNullOrEmpty(annotationObj.Excerpt) || !String.IsNullOrEmpty(annotationObj.Content)));
        }

        public void NavigateToLastReadPosition()
        {
            log.Debug("NavigateToLastReadPosition()");
            // Returns silently when there is no content record, no last-read entry or an empty
            // bookmark.
            if (m_libraryItem.ContentRecord == null
                || m_libraryItem.ContentRecord.LastRead == null
                || String.IsNullOrEmpty(m_libraryItem.ContentRecord.LastRead.Bookmark))
            {
                return;
            }

            // The location comes from the stored bookmark and is disposed after the jump; no
            // back-page entry is added.
            using (var location = Document.GetLocationFromBookmark(m_libraryItem.ContentRecord.LastRead.Bookmark))
            {
                NavigateToLocation(location, false);
            }
        }

        private void UpdateLocationIndicators()
        {
            // Three text properties are notified and the slider is moved.
            // TemporarilyDisableChanges must come right before the slider update, the only place
            // here where the slider is moved from code.
            NotifyPropertyChanged("CurrentHumanReadablePageText");
            NotifyPropertyChanged("LocationText");
            NotifyPropertyChanged("PercentageText");
            m_documentPosition.TemporarilyDisableChanges();
            DocumentPage.UpdateLocationSliderPosition(m_documentPosition.HumanReadableFraction);
        }

        public void UpdateScrollBarVisibility()
        {
            if (m_libraryItem == null)
            {
                // With no item loaded the scroll bar is hidden; otherwise the content type
                // decides.
                DocumentPage.ShowScrollBar = false;
                return;
            }

            m_libraryItem.TypeCharacteristics.UpdateScrollBarVisibility(DocumentPage);
        }

        private void BeforePageChange()
        {
            // Hooked into the page manager in CreateDocument and RecreateDocument, so every page
            // change drops the current selection first.
            RemoveTextSelection();
        }

        private void UpdatePageRender()
        {
            // Also hooked into the page manager; redraws go through the zoom manager so they use
            // the current zoom.
            m_zoomManager.UpdatePageRender();
        }

        private void RemoveSelectionAndHighlight(string highlightColors)
        {
            // Returns early if nothing is selected, for example when the selection went away while
            // an annotation was being stored.
            if (m_selectedText == null)
                return;
            m_selectedText.UnmarkSelectedText();
            DocumentPage.InvalidateSelection();

            // Create annotation by marking the selection as a highlight,
            //  so when looking for marked text (refresh page) we'll find this range
            m_selectedText.Range.HighlightType = HighlightType.Annotation;
            Document.HighlightRange(m_selectedText.Range,
                                        HighlightColorUtility.Add30PercentAlphaBlendingInColor(highlightColors));

            // The selection is disposed only after its range has been used for the highlight.
            m_selectedText.Dispose();
            m_selectedText = null;

            ClearSelectionRequested?.Invoke(this, new EventArgs());
        }

        public void ResizeImage()
        {
            // Does nothing while no item is loaded.
            m_libraryItem?.TypeCharacteristics.ResizeImage(this, DocumentPage, m_zoomManager);
        }

        public void RecreateImage(Size size)
        {
            Document.RecreateImage(size);
        }

        public async Task AddAnnotation(Annotation newAnnotation)
        {
            // The list is refetched after the awaited add so a new annotation appears in the
            // current filter and order.
            await m_libraryItem.AnnotationFile.AddAnnotation(newAnnotation);
            m_notes = m_libraryItem.AnnotationFile.GetAnnotations(m_currentlyShowingNoteType, m_currentlyShowingNoteOrder);
            NotifyPropertyChanged("Notes");
        }

        public async Task UpdateAnnotationHighlightColor(Annotation annotation)
        {
            // Annotations with an empty range, such as bookmarks, are not redrawn but are still
            // saved below.
            if (!annotation.IsRangeEmpty)
            {
                // The old highlight is removed before the range is highlighted again, so the
                // previous color is not left under the new one.
                Document.RemoveHighlight(annotation.CurrentRange);
                Document.HighlightRange(annotation.CurrentRange,
                    HighlightColorUtility.Add30PercentAlphaBlendingInColor(annotation.HighlightColor));
            }

            await m_libraryItem.AnnotationFile.UpdateAnnotation(annotation);
        }

        public async Task UpdateAnnotationHighlightContent(Annotation annotation)
        {
            // Only persists the annotation; nothing on the page is redrawn.
            await m_libraryItem.AnnotationFile.UpdateAnnotation(annotation);
        }

        /// <summary>
        /// Handler for the document's UpdateImage event. Height and Width read
        /// Document.RenderedSize, so notifying them makes bindings pick up the new size.
        /// </summary>
        private void UpdateImage(object o, EventArgs e)
        {
            log.Debug(" - UpdateImage - update height+width, force layout");
            NotifyPropertyChanged("Height");
            NotifyPropertyChanged("Width");

            // The event can fire before a page is attached, so the layout pass is skipped then.
            if (DocumentPage != null)
            {
                DocumentPage.ForceLayout();
            }
        }

        public void UpdateBookPosition(double value)
        {
            // Used for slider moves; the position tracker turns the value into a page change.
            m_documentPosition.SetPosition(value);
        }

        public void GoToCfi(string cfi, bool updateBackPageStack)
        {
            // Like GoToPage and NavigateToLocation, updateBackPageStack decides whether the jump
            // can be undone with the back command.
            DocumentPageManager.JumpToCfi(cfi, updateBackPageStack);
            UpdateLocationIndicators();
        }

        public void GoToPage(double page, bool updateBackPageStack)
        {
            DocumentPageManager.JumpToPage(page, updateBackPageStack);
            UpdateLocationIndicators();
        }

        public void GoToHumanReadablePage(int page)
        {
            // Out-of-range pages are ignored with no message.
            if (!IsPageWithinHumanReadableRange(page))
            {
                return;
            }

            DocumentPageManager.CurrentHumanReadablePage = page;
            UpdateLocationIndicators();
        }

        public bool IsPageWithinHumanReadableRange(int page)
        {
            // Pages run from 1 to TotalPages inclusive. With 250 pages, 1 and 250 pass while 0 and
            // 251 are rejected.
            return ((page >= 1) && (page <= DocumentPageManager.TotalPages));
        }

        public void DisablePositionChanges()
        {
            if (m_documentPosition != null)
            {
                // Safe to call before CreateDocument since the tracker may not exist yet.
                m_documentPosition.ChangesEnabled = false;
            }
        }

        public async Task<bool> CreateDocument(DocumentLibraryItem libraryItem)
        {

            try
            {
                // A failed create returns false before any state here changes, so the previous
                // item and zoom manager stay in place.
                if (!Document.Create(libraryItem))
                {
                    return false;
                }

                try
                {
                    // A failed references initialization is only logged; the document still loads.
                    await ReferencesService.Initialize();
                   
                }
                catch(Exception ex)
                {
                    log.Info("ReaderViewModel.CreateDocument 1: " + ex.Message);
                }

                m_libraryItem = libraryItem;
                // The zoom manager is created before the image because CreateImage receives it.
                m_zoomManager = m_libraryItem.TypeCharacteristics.CreateZoomManager(m_zoomManager, Document, DocumentPage);
                m_libraryItem.TypeCharacteristics.SetMainWindowControls(DocumentPage);
                m_libraryItem.TypeCharacteristics.CreateImage(this, DocumentPage, m_zoomManager);

                DocumentPageManager = Document.PageManager;
                // Both hooks are set before the position tracker is built and before any
                // navigation happens.
                DocumentPageManager.UpdatePageRenderMethod = UpdatePageRender;
                DocumentPageManager.BeforePageChangeMethod = BeforePageChange;

                m_documentPosition = new DocumentPosition(this, DocumentPageManager);

                Document.IsSpineRightToLeft();
                // Set only after the page manager and tracker exist, since indicator and position
                // code read them.
                IsDocumentLoaded = true;

                NotifyPropertyChanged("CurrentHumanReadablePageText");
                NotifyPropertyChanged("LocationText");
                NotifyPropertyChanged("PercentageText");
                NotifyPropertyChanged("TotalPagesText");

                // Changes are enabled after the indicators are notified, so those notifications do
                // not feed back into the position.
                m_documentPosition.ChangesEnabled = true;

                NotifyPropertyChanged("BookTitle");

                // The TOC is rebuilt from scratch; items from a previous document do not survive.
                m_tocItems.Clear();
                Document.TOCItems.ForEach(t => m_tocItems.Add(new TocTreeViewItem(t)));
                NotifyPropertyChanged("TocItems");
                // The page's note-type control is reset to match the filter and order set on the
                // next two lines.
                DocumentPage.ResetNoteType();
                m_currentlyShowingNoteOrder = AnnotationOrder.ByLocation;
                m_currentlyShowingNoteType = null;

                NotifyPropertyChanged("BookAuthor");
                NotifyPropertyChanged("BookPublisher");
                NotifyPropertyChanged("BookLastReadDate");
                NotifyPropertyChanged("BookDateAdded");
                NotifyPropertyChanged("BookFormat");
                NotifyPropertyChanged("BookImage");
                NotifyPropertyChanged("LoanVisibility");
                NotifyPropertyChanged("RemainingLoanDays");
                NotifyPropertyChanged("LoanExpirationDate");
                NotifyPropertyChanged("IsLoan");
                // Permissions are read from the new document so BookPermissionDescriptions matches
                // it.
                RefreshPermissions();
                
                // Search results from the previous document are dropped and the results list is
                // told to refresh.
                m_searchQuery?.Dispose();
                m_searchQuery = null;
                NotifyPropertyChanged("FoundSearchTerms");

            }
            catch (Exception ex)
            {
                // Any exception in the main block makes the method return false; the annotation
                // subscription below is not made in that case.
                log.Info("ReaderViewModel.CreateDocument 2: " + ex.Message);
                return false;
            }

            // The subscription is made only after a successful load and is removed again in
            // UnloadBook.
            m_libraryItem.AnnotationFile.AnnotationsUpdate += OnAnnotationFileAnnotationsUpdate;
         
            try
            {
                // A failed annotation load is logged and loading continues with whatever the
                // annotation file returns next.
                await m_libraryItem.AnnotationFile.Load(this);
            }
            catch (Exception ex)
            {
                log.Info("ReaderViewModel.CreateDocument 3: " + ex.Message);
            }
            
                m_notes = m_libraryItem.AnnotationFile.GetAnnotations(m_currentlyShowingNoteType, m_currentlyShowingNoteOrder);
                NotifyPropertyChanged("Notes");

             // Reference support needs a book with a nonzero id; without a book the flag is false.
             ReferencesListViewModel.Load(m_libraryItem.LanvovexBook);
            this.AreReferencesSupported = m_libraryItem.LanvovexBook != null && m_libraryItem.LanvovexBook.id != 0;

            return true;
        }

        private void OnAnnotationFileAnnotationsUpdate(object sender, EventArgs e)
        {
            // Raised by the annotation file, for example after RefreshAnnotations; refetching
            // keeps list indexes matching.
            m_notes = m_libraryItem.AnnotationFile.GetAnnotations(m_currentlyShowingNoteType, m_currentlyShowingNoteOrder);
            NotifyPropertyChanged("Notes");
        }

        // Recreates the document image using a new font size
        public void RecreateDocument()
        {
            // The bookmark is taken before the document is created again, because the reflow
            // changes page numbers and only the bookmark finds the same text afterwards.
            string bookmark = Document.GetBookmarkFromCurrentLocation();

            // If the new create fails, the method returns with the rest of the reader state
            // unchanged.
            if (!Document.Create(m_libraryItem, true))
                return;

            m_libraryItem.TypeCharacteristics.CreateImage(this, DocumentPage, m_zoomManager);

            // The page manager is fetched again and its hooks set again, so later page changes
            // still reach this view model.
            DocumentPageManager = Document.PageManager;
            DocumentPageManager.UpdatePageRenderMethod = UpdatePageRender;
            DocumentPageManager.BeforePageChangeMethod = BeforePageChange;
            // Goes back to the saved text without adding a back-page entry.
            DocumentPageManager.NavigateToBookmark(bookmark, false);

            // Applies the stored font size to the recreated document; does nothing without a
            // loaded item.
            ApplyFontSizeSetting();

            // Refresh the TOC
            DocumentPage.SuspendTableOfContentsSelection();
            m_tocItems.Clear();
            Document.TOCItems.ForEach(t => m_tocItems.Add(new TocTreeViewItem(t)));
            NotifyPropertyChanged("TocItems");
            DocumentPage.ResumeTableOfContentsSelection();

            // Make sure annotations are updated with the correct location (text can be reflow)
            // this will trigger the NotePad refresh too
            m_libraryItem.AnnotationFile.RefreshAnnotations();
        }

        // parameter is a string of characters (possibly empty)
        public void Search(string searchTerm)
        {
            string st = searchTerm;
            if (st.Length > 0 && st[0] == '\uFEFF')
            {
                st = st.Substring(1);
            }

            if (m_searchQuery != null)
            {
                // The previous query is disposed before a new one replaces it.
                m_searchQuery.Dispose();
            }

            m_searchQuery = new SearchQuery(st, Document, m_libraryItem.LanvovexBook?.id);

            // Hits are gathered on the native executor by GetMoreSearchHits, then
            // ShowMoreSearchHits receives the result and updates the list.
            NativeCommandExecutor.Instance.ExecuteNativeTask(GetMoreSearchHits, null, ShowMoreSearchHits);
        }

        public bool IsCurrentlySearching()
        {
            // Test-and-set under the lock: it returns true if a search is running, or else claims
            // the flag and returns false. Search and FindMoreSearchHits do not call it, and the
            // flag is cleared only in ShowMoreSearchHits.
            lock (m_searchGuard)
            {
                if (m_searchGuard.CurrentlySearching)
                {
                    return true;
                }
                else
                {
                    m_searchGuard.CurrentlySearching = true;
                    return false;
                }
            }
        }

        private object GetMoreSearchHits(object obj)
        {
            // Adds hits to the current query; the null return is ignored by ShowMoreSearchHits.
            m_searchQuery.FindMoreHits();
            return null;
        }

        private void ShowMoreSearchHits(object result)
        {
            NotifyPropertyChanged("FoundSearchTerms");
            // The list is shown with whether any hit exists and whether more can still be fetched
            // because the book was not fully searched.
            DocumentPage.ShowSearchResultsList(!m_searchQuery.NoHits, !m_searchQuery.WasBookFullySearched);
            lock (m_searchGuard)
            {
                // Clears the flag claimed in IsCurrentlySearching once results are shown.
                m_searchGuard.CurrentlySearching = false;
            }
        }

        public void FindMoreSearchHits()
        {
            // Fetches the next batch for the existing query in the same way as Search, without
            // creating a new query.
            NativeCommandExecutor.Instance.ExecuteNativeTask(GetMoreSearchHits, null, ShowMoreSearchHits);
        }

        public void NavigateToSearchResult(int index)
        {
            log.Info("NavigateToSearchResult index:" + index);

            // A negative index, which a list reports when nothing is selected, is ignored.
            if (index < 0)
            {
                return;
            }

            // The previous hit is lowlighted before the jump and the new one highlighted after, so
            // only one result is emphasized at a time.
            m_searchQuery.LowlightCurrentResult();
            NavigateToLocation(m_searchQuery.GetResultLocation(index), true);
            m_searchQuery.HighlightResult(index);
        }

        public void NavigateToLocation(Location location, bool updateBackPageStack)
        {
            log.Info("NavigateToLocation: {0} (updateBackPageStack:{1}", location, updateBackPageStack);
            DocumentPageManager.JumpToLocation(location, updateBackPageStack);
            UpdateLocationIndicators();
        }

        public void NavigateToBookmark(string bookmark)
        {
            log.Info("NavigateToBookMark: " + bookmark);
            // the bookmark comes from the search function and it is possible
            // that there is extra information to the right that we need to remove
            string plainBookmark = bookmark.Split(new[] { " : " }, StringSplitOptions.RemoveEmptyEntries)[0];
            DocumentPageManager.NavigateToBookmark(plainBookmark, true);
            UpdateLocationIndicators();
        }

        public void NavigateToRange(Range range)
        {
            log.Info("NavigateToRange: " + range);
            // Navigation finishes through a callback, which then notifies CurrentPage.
            Document.HighlightAndNavigateToRange(range, NavigateToRangeDone);
        }

        private void NavigateToRangeDone(object rangeObj)
        {
            NotifyPropertyChanged("CurrentPage");
        }

        public Location HitTest(double x, double y)
        {
            return Document.HitTest(x, y);
        }

        public void SelectText(Range range)
        {
            // The new selection is marked in the document before SelectedRectangles is notified,
            // so bindings read the rectangles of the marked range.
            m_selectedText = new SelectedText(range, Document);
            m_selectedText.MarkSelectedText();
            NotifyPropertyChanged(() => SelectedRectangles);
        }

        public void RemoveTextSelection()
        {
            // Does nothing when there is no selection.
            if (m_selectedText == null)
                return;

            m_selectedText.UnmarkSelectedText();
            m_selectedText.Dispose();
            m_selectedText = null;

            // SelectedRectangles now reads null, which hides the selection rectangles.
            NotifyPropertyChanged(() => SelectedRectangles);
        }

        public void SelectWord(Location location)
        {
            // Two word selections are built from the clicked location, one per direction flag;
            // both are disposed when the block ends.
            using (WordSelection leftWordSelection = new WordSelection(Document, location, false))
            using (WordSelection rightWordSelection = new WordSelection(Document, location, true))
            {
                // If either direction is invalid, nothing is selected.
                if (!leftWordSelection.IsValid || !rightWordSelection.IsValid)
                {
                    return;
                }

                // When both point to the same locations, the left one is used.
                if (leftWordSelection.PointsToSameLocations(rightWordSelection))
                {
                    SelectText(leftWordSelection.GetRange());
                    return;
                }

                // Otherwise the larger Diff wins, and a tie goes to the right-hand selection.
                if (leftWordSelection.Diff > rightWordSelection.Diff)
                    SelectText(leftWordSelection.GetRange());
                else
                    SelectText(rightWordSelection.GetRange());
            }
        }

        public void SaveLastReadPosition()
        {
            // Nothing is saved when no item is loaded.
            if (m_libraryItem == null)
                return;

            PersistentSettings.Instance.LastDocumentName = m_libraryItem.ContentRecord.Uri.LocalPath;
            string bookmark = Document.GetBookmarkFromCurrentLocation();
            // The page number is truncated to an integer, so page 12.7 is saved as "12".
            string pageNumber = ((int)Document.GetPageNumberFromBookmark(bookmark)).ToString();
            m_libraryItem.ContentRecord.LastRead = new DocumentLastRead(bookmark, pageNumber);

            if (DocumentPage.BookReadingStartTime != null)
            {
                // Session seconds are truncated before being added, so 95.9 seconds adds 95.
                TimeSpan sessionTime = DateTime.UtcNow - DocumentPage.BookReadingStartTime.Value;
                m_libraryItem.ContentRecord.PrivateData.TotalTimeSpent += (int)sessionTime.TotalSeconds;
            }

            // Saves the updated last-read entry and time total in a single call.
            m_libraryItem.Save();
        }

        public void SaveFirstReadDate()
        {
            if (m_libraryItem == null)
                return;

            // Only records the first read date on the record's private data; no Save follows here.
            m_libraryItem.ContentRecord.PrivateData.SetFirstReadDate();
        }

        public void UpdateFontList()
        {
            // The font list is static, so only a change notification is needed.
            NotifyPropertyChanged("Fonts");
        }

        public void ShowPageNumbers(bool shouldShow)
        {
            Document.ShowPageNumbers(shouldShow);
        }

        public void ApplyFontSizeSetting()
        {
            m_libraryItem?.TypeCharacteristics.ApplyFontSizeSetting(Document);
        }

        public bool IsPointInLinkBox(Point position)
        {
            // Lets the page decide whether a point is over a link before a click is processed.
            return DocumentPageManager.IsPointInsideLinkBox(position);
        }

        /// <param name="position">Position of click in document page</param>
        public void ProcessMouseClick(Point position)
        {
            // Clicks are ignored entirely while the page manager says navigation is not possible.
            if (!DocumentPageManager.CheckIfNavigationIsPossible())
            {
                return;
            }

            // The current page is captured before the click so the back stack can return to where
            // the reader was.
            BackPage backPageDetails = new BackPage(DocumentPageManager);

            // The navigation flag is reset so that CheckNavigationFlag afterwards reflects only
            // this click.
            Document.ResetNavigationFlag();

            // The click is sent to the native document as a left-button mouse-up at the integer
            // position.
            IntPtr mouseEvent =
                NativeCommandExecutor.Instance.CreateMouseEvent(Interop.MouseButton.Left, Interop.MouseAction.ButtonUp, 0,
                    (int)position.X, (int)position.Y);
            // The ignore and resume calls bracket HandleEvent, so only an error raised by this
            // event is ignored.
            ErrorHandler.Instance.IgnoreNextRmsdkError();
            Document.HandleEvent(mouseEvent);
            ErrorHandler.Instance.DoNotIgnoreNextRmsdkError();

            var navigated = Document.CheckNavigationFlag();

            IntPtr lastMouseInfo = Document.GetLastMouseLocationInfo();
            // The buffer is the reported link length plus two; an empty result means the click was
            // not on an external link.
            StringBuilder linkUrl = new StringBuilder(NativeCommandExecutor.Instance.GetLinkUrlSize(lastMouseInfo) + 2);
            NativeCommandExecutor.Instance.GetLinkUrl(lastMouseInfo, linkUrl, linkUrl.Capacity);
            string urlStr = linkUrl.ToString();
            if (!String.IsNullOrEmpty(urlStr))
            {
                log.Info("Clicked on link: " + urlStr);
                Uri linkUri;
                // Only absolute URIs whose scheme is in s_acceptedUrlSchemes are opened through
                // Process.Start, and the method returns there without the navigation handling
                // below.
                if (Uri.TryCreate(urlStr, UriKind.Absolute, out linkUri))
                {
                    foreach (string acceptedScheme in s_acceptedUrlSchemes)
                    {
                        if (string.Equals(linkUri.Scheme, acceptedScheme, StringComparison.OrdinalIgnoreCase))
                        {
                            log.Debug("  Launching with Process.Start");
                            Process.Start(urlStr);
                            return;
                        }
                    }
                }
                log.Debug("  Doesn't match an allowed url scheme - ignoring");
            }

            // Only navigation inside the document updates the position items, pushes the captured
            // back page and refreshes indicators.
            if (navigated)
            {
                DocumentPageManager.UpdatePositionRelatedItems();
                DocumentPageManager.UpdateBackPageStack(backPageDetails);
                UpdateLocationIndicators();
            }
        }

        private static readonly string[] s_acceptedUrlSchemes = new[] {"http", "https", "ftp", "ftps", "mailto"};

        public void DeleteBook()
        {
            // The document is unloaded before the item's files are deleted, and the item is then
            // set to null.
            Document.Unload();
            m_libraryItem.Delete();
            m_libraryItem = null;
        }

        public bool ReturnBook()
        {
            // Uses the loan id from the item's private data; the returner is disposed after the
            // call.
            using (var loanReturner = new LoanReturner(m_libraryItem.ContentRecord.PrivateData.LoanId))
            {
                return loanReturner.ReturnLoan();
            }
        }

        public void UnloadBook()
        {
            // The selection is removed before the document unloads, because unmarking it calls
            // into the document.
            RemoveTextSelection();
            ReferencesListViewModel.Unload();

            // The annotation subscription is removed only if an item and its annotation file
            // exist.
            if (m_libraryItem != null && m_libraryItem.AnnotationFile != null)
            {
                m_libraryItem.AnnotationFile.AnnotationsUpdate -= OnAnnotationFileAnnotationsUpdate;
            }

            Document?.Unload();

            m_libraryItem = null;
        }

        /// <summary>
        /// Changes the annotation type of the notes.  A null annotation type means that all the
        /// annotations will be returned.
        /// </summary>
        public void ChangeNoteType(AnnotationType? annotationType)
        {
            // The list is refetched with the new filter and the current order.
            m_currentlyShowingNoteType = annotationType;
            m_notes = m_libraryItem.AnnotationFile.GetAnnotations(m_currentlyShowingNoteType, m_currentlyShowingNoteOrder);
            NotifyPropertyChanged("Notes");
        }

        public void ChangeNoteOrder(AnnotationOrder annotationOrder)
        {
            // The list is refetched with the new order and the current filter.
            m_currentlyShowingNoteOrder = annotationOrder;
            m_notes = m_libraryItem.AnnotationFile.GetAnnotations(m_currentlyShowingNoteType, m_currentlyShowingNoteOrder);
            NotifyPropertyChanged("Notes");
        }

        private void RefreshPermissions()
        {
            // The document returns a new permission set, which replaces the stored one.
            m_permissionSet = Document.RefreshPermissions();
            NotifyPropertyChanged("BookPermissionDescriptions");
        }

        /// Content specific mouse wheel behavior. Let the content type handle the event.
        /// A ctrl + mousewheel turn will always zoom in/out though.
        public void ProcessMouseWheel(MouseWheelEventArgs e)
        {
            // The content type decides how the wheel event is handled; this member adds nothing
            // itself.
            m_libraryItem.TypeCharacteristics.ProcessMouseWheel(this, DocumentPage, e);
        }

        public bool ProcessCursorKey(Key key)
        {
            // Returns false without asking the content type while any modifier key is held.
            if (Keyboard.Modifiers != ModifierKeys.None)
            {
                return false;
            }

            return m_libraryItem.TypeCharacteristics.ProcessCursorKey(key, this, DocumentPage);
        }

        public void SwitchZoomMode(ZoomModes zoomMode)
        {
            m_zoomManager.SwitchZoomMode(zoomMode);
        }

        public bool AreThereExportableNotes()
        {
            // The answer comes from the annotation file.
            return m_libraryItem.AnnotationFile.AreThereExportableNotes;
        }

        public void ExportAnnotationFile(string filename)
        {
            // Exports in the order currently shown and passes the permission set; permissions are
            // refreshed afterwards so the descriptions match.
            m_libraryItem.ExportAnnotationFile(filename, m_currentlyShowingNoteOrder, this, m_permissionSet);
            RefreshPermissions();
        }

        public void ProcessScrollButtonPress(bool isScrollDown)
        {
            // Scroll-button handling is up to the content type.
            m_libraryItem.TypeCharacteristics.ProcessScrollButtonPress(this, DocumentPage, isScrollDown);
        }

        /// <summary>
        /// Pass an event to the document page to clear the current selection (if any)
        /// and unmark the highlight
        /// </summary>
        public void ClearSelection()
        {
            // Only raises the event; this member does not touch m_selectedText.
            ClearSelectionRequested?.Invoke(this, new EventArgs());
        }

        public void StopReadingText()
        {
            // All three flags off is the idle state; from here only ReadAloud sets them again.
            this.CanPlayReadingText = false;
            this.CanPauseReadingText = false;
            this.CanStopReadingText = false;
        }

        public void ReadAloudCommandBehavior()
        {
            log.Info("ReadAloudCommandBehavior");

            // Reading state: pause and stop on, play off. The text of the current page is then
            // sent through RequestReadText.
            this.CanPauseReadingText = true;
            this.CanPlayReadingText = false;
            this.CanStopReadingText = true;

            string pageText = Document.GetCurrentPageText();
            RequestReadText?.Invoke(this, pageText);
        }

        public void PlayReadTextCommandBehavior()
        {
            log.Info("PlayReadTextCommandBehavior");

            // Resumes after a pause with the same reading state and asks the synthesizer to play.
            this.CanPauseReadingText = true;
            this.CanPlayReadingText = false;
            this.CanStopReadingText = true;

            RequestSynthesizerAction?.Invoke(this, SynthesizerAction.Play);
        }

        private void PauseReadTextCommandBehavior()
        {
            log.Info("PauseReadTextCommandBehavior");

            // Paused state: play and stop on, pause off.
            this.CanPauseReadingText = false;
            this.CanPlayReadingText = true;
            this.CanStopReadingText = true;

            RequestSynthesizerAction?.Invoke(this, SynthesizerAction.Pause);
        }

        private void StopReadTextCommandBehavior()
        {
            log.Info("StopReadTextCommandBehavior");

            // Resets the flags through StopReadingText, then asks the synthesizer to stop.
            StopReadingText();

            RequestSynthesizerAction?.Invoke(this, SynthesizerAction.Stop);
        }

        public bool CanPlayReadingText
        {
            get { return _canPlayReadingText; }
            // SetProperty stores the value and raises the change notification the read-aloud
            // buttons bind to.
            set { SetProperty(ref _canPlayReadingText, value); }
        }

        public bool CanPauseReadingText
        {
            get { return _canPauseReadingText; }
            set { SetProperty(ref _canPauseReadingText, value); }
        }

        public bool CanStopReadingText
        {
            get { return _canStopReadingText; }
            set { SetProperty(ref _canStopReadingText, value); }
        }

        public bool AreReferencesSupported
        {
            get { return _areReferencesSupported; }
            // Set at the end of CreateDocument from whether the book has a nonzero id.
            set { SetProperty(ref _areReferencesSupported, value); }
        }

        public ReferencesListViewModel ReferencesListViewModel
        {
            get { return m_referencesListViewModel; }
            set
            {
                // Replaceable, but UnloadBook and CreateDocument act on whatever instance is
                // current when they run.
                SetProperty(ref m_referencesListViewModel, value);
            }
        }

        #region Event Handler
        public ICommand NextScreen => m_nextScreenCommand;
        public ICommand PreviousScreen => m_previousScreenCommand;
        public ICommand CreateBookmark => m_createBookmarkCommand;
        public ICommand FitToWidth => m_fitToWidthCommand;
        public ICommand FitToPage => m_fitToPageCommand;
        public ICommand Zoom => m_zoomCommand;
        public ICommand Define => m_defineCommand;
        public ICommand HighlightYellow => m_highlightYellowCommand;
        public ICommand HighlightPurple => m_highlightPurpleCommand;
        public ICommand HighlightGreen => m_highlightGreenCommand;
        public ICommand HighlightPink => m_highlightPinkCommand;
        public ICommand HighlightBlue => m_highlightBlueCommand;
        public ICommand Note => m_noteCommand;
        public ICommand Reference => m_referenceCommand;
        public ICommand Copy => m_copyCommand;
        public ICommand EditNote => m_editNoteCommand;
        public ICommand DeleteNote => m_deleteNoteCommand;
        public ICommand ShareNote => m_shareNoteCommand;
        public ICommand ZoomIn => m_zoomInCommand;
        public ICommand ZoomOut => m_zoomOutCommand;
        public ICommand BackPage => m_backPageCommand;
        public ICommand ReadAloudCommand => m_readAloudCommand;
        public ICommand PlayReadTextCommand => m_playReadTextCommand;
        public ICommand PauseReadingTextCommand => m_pauseReadingTextCommand;
        public ICommand StopReadingTextCommand => m_stopReadingTextCommand;
        #endregion

        /// <summary>
        /// Reads the loaded item directly, so it needs a document created.
        /// </summary>
        public LanvovexBook LanvovexBook => m_libraryItem.LanvovexBook;

        /// <summary>
        /// True when the content type is PdfCharacteristics; selection surface info is built only
        /// for PDF.
        /// </summary>
        public bool IsPdf => m_libraryItem.TypeCharacteristics as PdfCharacteristics != null;

        /// <summary>
        /// Fetched from the locator on first use and cached in graphApiOps.
        /// </summary>
        protected GraphApi GraphApi => graphApiOps ?? (graphApiOps = Locator.GraphApiViewModel);

  #region Properties bound to control level user interface
        public string Title => m_libraryItem == null ? string.Empty : m_libraryItem.Name;
        /// <summary>
        /// The display texts use format masks from string resources and return empty strings before
        /// a page manager exists.
        /// </summary>
        public string LocationText => DocumentPageManager == null ? string.Empty : string.Format(App.GetString("LocationMask"), DocumentPageManager.CurrentPageName);
        /// <summary>
        /// The percentage is truncated, so 42.9 shows as 42.
        /// </summary>
        public string PercentageText => DocumentPageManager == null ? string.Empty : string.Format(App.GetString("PercentageMask"), (int)DocumentPageManager.CurrentHumanReadablePercentage);
        public string CurrentHumanReadablePageText => DocumentPageManager == null ? string.Empty : DocumentPageManager.GetPageName(DocumentPageManager.CurrentPage);
        public string TotalPagesText => DocumentPageManager == null ? string.Empty : string.Format(App.GetString("TotalPagesMask"), DocumentPageManager.TotalPagesNoLiteral);
        /// <summary>
        /// The range starts at 1 and ends at the total page count truncated to an integer.
        /// </summary>
        public string RangeString => DocumentPageManager == null ? string.Empty : string.Format(App.GetString("LocationRangeMask"), 1, (int)DocumentPageManager.TotalPages);

        // book information properties for "About this book" dialog
        public string BookTitle => m_libraryItem == null ? string.Empty : m_libraryItem.Name;
        /// <summary>
        /// Returns a copy, so callers cannot change the internal list.
        /// </summary>
        public TocTreeViewItem[] TocItems => m_tocItems.ToArray();
        /// <summary>
        /// New list items are built on every read, wrapping the current m_notes; null when no notes
        /// have been fetched.
        /// </summary>
        public AnnotationListBoxItem[] Notes => m_notes?.Select(a => new AnnotationListBoxItem(a, this)).ToArray();

        public string BookAuthor => m_libraryItem == null ? string.Empty : m_libraryItem.ContentRecord.Metadata.Author;
        public string BookPublisher =>m_libraryItem == null ? string.Empty : m_libraryItem.ContentRecord.Metadata.Publisher;
        /// <summary>
        /// Falls back to the current time when the book has no last-read entry; a stored date is
        /// converted to local time.
        /// </summary>
        public string BookLastReadDate => m_libraryItem == null
                                              ? string.Empty
                                              : m_libraryItem.ContentRecord.LastRead == null
                                                    ? K.Settings.AppSettings.ConvertDateTimeToFormattedString(DateTime.Now)
                                                    : K.Settings.AppSettings.ConvertDateTimeToFormattedString(
                                                        m_libraryItem.ContentRecord.LastRead.Date.ToLocalTime());
        public string BookDateAdded => m_libraryItem == null ? string.Empty : K.Settings.AppSettings.ConvertDateTimeToFormattedString(m_libraryItem.ContentRecord.AddDate.ToLocalTime());
        public string BookFormat => m_libraryItem == null ? string.Empty : m_libraryItem.TypeCharacteristics.TypeName;
        public ImageSource BookImage => m_libraryItem == null ? null : m_libraryItem.CoverImage;

        // properties related to the loan information
        public bool IsLoan => m_libraryItem != null && m_libraryItem.LoanExpirationDate != null;
        /// <summary>
        /// Visible only for loans with an expiration date.
        /// </summary>
        public Visibility LoanVisibility => m_libraryItem == null || m_libraryItem.LoanExpirationDate == null ? Visibility.Collapsed : Visibility.Visible;
        /// <summary>
        /// Text from the item's expiration helper; empty without an item.
        /// </summary>
        public string RemainingLoanDays => m_libraryItem == null ? string.Empty : m_libraryItem.GetLoanExpirationTime(false);

        public string LoanExpirationDate
        {
            get
            {
                // Empty when there is no item or the item is not a loan.
                if (m_libraryItem == null || m_libraryItem.LoanExpirationDate == null)
                {
                    return string.Empty;
                }

                DateTime expirationDate = m_libraryItem.LoanExpirationDate.Value;
                return string.Format(
                    App.GetString("ExpirationDateMask"),
                    K.Settings.AppSettings.ConvertDateTimeToFormattedString(expirationDate));
            }
        }

        /// <summary>
        /// Each description gets a bullet prefix, so "Print allowed" becomes "• Print allowed";
        /// null when permissions are unknown.
        /// </summary>
        public string[] BookPermissionDescriptions => m_permissionSet == null || m_permissionSet.PermissionsDescriptions == null
                                                          ? null : m_permissionSet.PermissionsDescriptions.Select(s => s.Insert(0, "• ")).ToArray();

        /// <summary>
        /// Null before any search and after CreateDocument clears the query.
        /// </summary>
        public SearchResultContent[] FoundSearchTerms => m_searchQuery == null ? null  : m_searchQuery.Results;

        //Width and Height are refreshed when Image is set or when LM_REQ_SIZE event occurs.
        public double Height
        {
            // Height lives in the document's rendered size; the setter keeps the current width and
            // only changes the height.
            get { return Document.RenderedSize.Height; }
            set
            {
                Document.RenderedSize = new Size(Width, value);
                NotifyPropertyChanged("Height");
            }
        }

        //The value is an BitMap
        public ImageSource Image => Document.Image;

        //Returns Document.ScaleFactor
        public Point ScaleFactor
        {
            // Stored on the document, not here; the setter writes through and notifies.
            get { return Document.ScaleFactor; }
            set
            {
                Document.ScaleFactor = value;
                NotifyPropertyChanged("ScaleFactor");
            }
        }

        // These are set from LM_REQ_SIZE event, can be fetched with Document.ImageWidth/Document.ImageHeight
        public double Width
        {
            // The setter keeps the current height and only changes the width.
            get { return Document.RenderedSize.Width; }
            set
            {
                Document.RenderedSize = new Size(value, Height);
                NotifyPropertyChanged("Width");
            }
        }

        // Current coordinates of the selected rectangles
        public Rect[] SelectedRectangles => m_selectedText == null ? null : m_selectedText.Rectangles;

        /// <summary>
        /// Read from the static font setting, not from the document.
        /// </summary>
        public IFont[] Fonts => FontFamilySetting.Fonts;
        public AnnotationOrder CurrentlyShowingNoteOrder => m_currentlyShowingNoteOrder;
        #endregion
        /// <summary>
        /// Null before a zoom manager exists.
        /// </summary>
        public ZoomModes? CurrentZoomMode => m_zoomManager?.ZoomMode;
    }
}
