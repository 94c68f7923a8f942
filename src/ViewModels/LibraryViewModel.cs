/*
 * Keeps the book library's state for the library page: a master list of every item (local
 * documents, unloaded document records and placeholders for books on the user's cloud bookshelf)
 * and a display list derived from it. The display list is filtered by the search term and sorted,
 * then exposed as Thumbnails. RefreshItems rebuilds the master list from record files on disk. It
 * then starts RefreshCloudBooks, which fetches the bookshelf on a background task and adds a
 * placeholder only for books not matched to a local document by resource id or by a
 * title-plus-format key. Added files, ACSM fulfilment, cloud downloads and external activations
 * all go through OpenOrFulfillAndReadFile, AddBookToCollection or OpenBook. The shared lists and
 * lookup maps are guarded by a static lock, and progress dialogs run on their own STA threads.
 */
namespace TormeRa.ViewModels
{
    using NLog;
    using TormeRa.Pages;
    using TormeRa.Reader;
    using TormeRa.Infractructure;
    using TormeRa.DocumentDescription;
    using TormeRa.Interop;
    using TormeRa.Infractructure.ExternalActivation;
    using TormeRa.Settings;
    using Microsoft.Win32;
    using Newtonsoft.Json;
    using System.Collections.Generic;
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Input;
    using System.Threading;
    using System.Windows.Media.Imaging;
    using System.Windows.Threading;
    using System.Net;
    using System.Text;
    using TormeRa.Lanvovex;
    using System.Windows.Media;

    /// <summary>
    /// The display list only changes when RefreshBooks runs, so any code that edits
    /// m_itemsNoSortNoFilter has to call it afterwards before Thumbnails reflects the change.
    /// </summary>
    public class LibraryViewModel : ViewModelBase
    {
        private readonly Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Appended before the extension, again on each clash, so "book.epub" becomes "book_c.epub"
        /// and then "book_c_c.epub" until CopyDocumentToDocumentFolder finds a free name.
        /// </summary>
        private const string c_repeatedNameSuffix = "_c";

        /// <summary>
        /// Sorts m_items in RefreshBooks; SwitchOrder changes its Order and re-sorts.
        /// </summary>
        private readonly LibraryItemComparer m_documentLibraryItemComparer;
        private readonly ILibraryPage m_libraryPage;
        /// <summary>
        /// Display list: rebuilt from scratch by RefreshBooks as the filtered, sorted subset of the
        /// master list; nothing else adds to it.
        /// </summary>
        private readonly List<LibraryItem> m_items;
        /// <summary>
        /// Master list of every item regardless of search, including UnloadedDocumentLibraryItem
        /// records and LanvovexCloudLibraryItem placeholders.
        /// </summary>
        private readonly List<LibraryItem> m_itemsNoSortNoFilter;
        /// <summary>
        /// Passed to CreateListBoxItem on every read of Thumbnails, so toggling it only takes
        /// effect once Thumbnails is re-read.
        /// </summary>
        private bool m_deleteModeOn = false;
        /// <summary>
        /// Last bookshelf response, written by the background task in RefreshCloudBooks.
        /// </summary>
        private LanvovexBookList lanvovexBookList;
        /// <summary>
        /// Maps a resource identifier to a local document; the first document registered under a
        /// key keeps it. Used to attach cloud books to loaded documents and to block a second ACSM
        /// for a book already present.
        /// </summary>
        private Dictionary<string,DocumentLibraryItem> docItemsById = new Dictionary<string,DocumentLibraryItem>();
        /// <summary>
        /// Maps the lowercase "title_format" key to a local document, first one wins; used to
        /// suppress cloud placeholders for books already present locally and searched by
        /// GetBookFromAdobeId.
        /// </summary>
        private Dictionary<string,DocumentLibraryItem> titlesLoaded = new Dictionary<string,DocumentLibraryItem>();
        /// <summary>
        /// Replaced as a whole on each successful fetch and empty until the first one, so lookups
        /// before that return null.
        /// </summary>
        private Dictionary<string,LanvovexBook> lanvovexBooksByUuid = new Dictionary<string,LanvovexBook>(); //maps resId to LanvovexBook
        /// <summary>
        /// Makes RefreshItems run once; later calls need isRefreshForced to rebuild.
        /// </summary>
        private bool isRefreshed = false;

    /// <summary>
    /// Reads App.Instance.LibraryPage at construction, so the page has to exist before this view
    /// model is created, and registers itself with the activator.
    /// </summary>
    public LibraryViewModel(ViewModelLocator locator) : base(locator)
    {
            log.Debug("LibrarayViewModel instantiation");
            m_items = new List<LibraryItem>();
            m_itemsNoSortNoFilter = new List<LibraryItem>();
            m_documentLibraryItemComparer = new LibraryItemComparer();
            m_libraryPage = App.Instance.LibraryPage;
            App.Instance.Activator.LibraryViewModel = this;

            AddBookCommand = new RelayCommand(
                PerformAddBookCommand,
                () => true
            );
            // Delete and item-info commands are enabled only while the page reports a selected
            // item; the check is re-run each time the command is queried.
            DeleteBookCommand = new RelayCommand(
                PerformDeleteBookCommand,
                () => m_libraryPage.GetSelectedItem() != null
            );
            ShowItemInfoCommand = new RelayCommand(
                PerformShowItemInfoCommand,
                () => m_libraryPage.GetSelectedItem() != null
            );
            OpenAcsmFileCommand = new RelayCommand(
                PerformOpenAcsmFileCommand,
                () => true
            );
            // Receives the clicked item itself; OpenBookCommandExecuted decides whether it is
            // downloaded or opened.
            OpenBookCommand = new RelayCommand<object>(
                OpenBookCommandExecuted,
                p => true
            );

        }

        /// <summary>
        /// Starts as true; nothing in this class changes it afterwards.
        /// </summary>
        private bool _hasValidCredentials = true;
        public bool HasValidCredentials { 
            get { return _hasValidCredentials; }
            set { SetProperty(ref _hasValidCredentials, value); }
        } 

        /// <summary>
        /// Cloud placeholders are downloaded through FulfillCloudItem; anything else is cast to
        /// LibraryItem and opened, so the parameter must be a LibraryItem.
        /// </summary>
        private async void OpenBookCommandExecuted(object item)
        {
            if(item is LanvovexCloudLibraryItem) {
                FulfillCloudItem((LanvovexCloudLibraryItem)item);
                
            } else {
                await OpenBook((LibraryItem)item);
            }
        }

        /// <summary>
        /// Clears the search, turns an unloaded record into a DocumentLibraryItem, caches page
        /// names, then asks DocumentPage to open it. It navigates and records NowReadingItem only
        /// when the page reports success; DeleteBook later compares against NowReadingItem.
        /// </summary>
        public async Task OpenBook(LibraryItem libraryItem)
        {
            ResetSearch();
            log.Info("LibraryViewModel.OpenBook");
            DocumentLibraryItem docLibraryItem = GetDocumentLibraryItem(libraryItem);
            // Null when an unloaded document could not be loaded; IsOpening is left untouched in
            // that case.
            if (docLibraryItem == null) { return; }
            DownloadEpubPageNamesIfAny(docLibraryItem);
            IsOpening = true;
            bool isOpenLibraryItem = await App.Instance.DocumentPage.OpenLibraryItem(docLibraryItem);
            if (isOpenLibraryItem)
            {
                NowReadingItem = docLibraryItem;
                log.Info("LibraryViewModel.OpenBook - Before Navigating to DocumentPage");
                NavigationServiceHelper.Navigate(App.Instance.DocumentPage);
            }

            // Reset whether or not the open succeeded.
            IsOpening = false;
        }

        private bool _isBusy;
        public bool IsBusy {
            get { return _isBusy; }
            set { SetProperty(ref _isBusy, value); }
        }

        private bool _isOpening;
        public bool IsOpening {
            get { return _isOpening; }
            set { SetProperty(ref _isOpening, value); }
        }

        /// <summary>
        /// Compared by reference in DeleteBook to decide whether the reader must unload the book.
        /// </summary>
        public DocumentLibraryItem NowReadingItem { get; set; }

    /// <summary>
    /// Stores the flag read by DownloadEpubPageNamesIfAny and posts the page update to the UI
    /// dispatcher, so callers on any thread can use it.
    /// </summary>
    public void SetNetworkStatus(bool available) {
            _isInternetAvailable = available;
            if (m_libraryPage != null) Application.Current.Dispatcher.BeginInvoke(new Action(() => m_libraryPage.SetNetworkStatus(available)));
        }

        /// <summary>
        /// Static, so every instance shares it; guards both lists and the two lookup dictionaries.
        /// Monitor locks are re-entrant, so RefreshBooks can take it again while a caller already
        /// holds it.
        /// </summary>
        private static readonly object itemLock = new object();

        /// <summary>
        /// Builds new list box items on every read from a snapshot taken under the lock;
        /// NotifyPropertyChanged("Thumbnails") is how the rest of the class prompts the page to
        /// re-read.
        /// </summary>
        public DocumentListBoxItem[] Thumbnails
        {
            get { lock(itemLock) {
                    return m_items
                       .Select(i => i.CreateListBoxItem(m_deleteModeOn))
                       .ToArray();
                }
            }
        }

        /// <summary>
        /// Set by RefreshBooks from the display list, so it is also true when items exist but the
        /// search hides all of them.
        /// </summary>
        private bool _hasNoBook;
        public bool HasNoBook 
        {
            get { return _hasNoBook; }
            set { SetProperty(ref _hasNoBook, value); }
        }

        public ICommand AddBookCommand    { get; }
        public ICommand DeleteBookCommand { get; }
        public ICommand ShowItemInfoCommand { get; }
        public ICommand OpenAcsmFileCommand { get; }
        public RelayCommand<object> OpenBookCommand { get; set; }

        /// <summary>
        /// Write-only; posted to the UI dispatcher with BeginInvoke so the background refresh task
        /// can set it. Refresh paths pass null when they finish.
        /// </summary>
        public String Status { set {
                Application.Current.Dispatcher.BeginInvoke(new Action(() => m_libraryPage.SetStatus(value)));
            }
        }
        

        private GraphApi graphApiOps;
        /// <summary>
        /// Fetched lazily from the locator on first use and cached for later calls.
        /// </summary>
        protected GraphApi GraphApi {
            get { 
                if(graphApiOps==null) {
                    graphApiOps = Locator.GraphApiViewModel;
                }
                return graphApiOps;
            }
        }

        private string _searchTerm;
        /// <summary>
        /// Defaults to false, so no page names are downloaded until SetNetworkStatus has reported a
        /// connection.
        /// </summary>
        private bool _isInternetAvailable;

        /// <summary>
        /// If filtered by some meaning
        /// </summary>
        public string SearchTerm
        {
            get { return _searchTerm; }
            set
            {
                if (SetProperty(ref _searchTerm, value))
                {
                    RefreshBooks();
                }
            }
        }

        private bool _isSearchModeEnabled;
        public bool IsSearchModeEnabled
        {
            get { return _isSearchModeEnabled; }
            set { SetProperty(ref _isSearchModeEnabled, value); }
        }

        /// <summary>
        /// Clears the search before the early return, so even a skipped refresh resets the filter.
        /// Local records are loaded synchronously and sorted at the end; cloud items arrive later
        /// when the background task started by RefreshCloudBooks calls RefreshBooks.
        /// </summary>
        public void RefreshItems(bool isRefreshForced = false)
        {
            ResetSearch();

            // Without isRefreshForced only the first call rebuilds; ClearCloudBooks forces a
            // rebuild.
            if (isRefreshed && !isRefreshForced)
                return;

            isRefreshed = true;

            log.Debug("LibraryViewModel.RefreshItems()");

            this.Status = "Refreshing library";

            // The dictionaries are cleared with the list so keys of documents no longer on disk
            // stop suppressing cloud placeholders. m_items itself is rebuilt later by
            // RefreshBooks.
            lock(itemLock) {
                m_itemsNoSortNoFilter.Clear();
                titlesLoaded.Clear();
                docItemsById.Clear();
            }
            // Add all native files
            foreach (string recordFile in Directory.GetFiles(AppSettings.ContentRecordsPath, "*" + ContentRecord.Extension))
            {
                // DocumentLibraryItem takes the record path without its extension; a record whose
                // item construction throws is left out of the library without any message.
                try {
                    DocumentLibraryItem newItem = new DocumentLibraryItem(Path.Combine(Path.GetDirectoryName(recordFile), Path.GetFileNameWithoutExtension(recordFile)));
                    lock (itemLock) {
                        RegisterDocItem(newItem);
                        m_itemsNoSortNoFilter.Add(newItem);
                    }
                } catch (Exception) {
                    // Swallow exception
                }
            }
            // Add all files in unsupported documents folder
            foreach (string recordFile in Directory.GetFiles(AppSettings.ExtraRecordsPath, "*" + UnloadedDocumentLibraryItem.Extension))
            {
                try
                {
                    // Unloaded records are not registered in the lookup dictionaries, so they
                    // neither suppress cloud placeholders nor block ACSM intake.
                    UnloadedDocumentLibraryItem newItem = new UnloadedDocumentLibraryItem(Path.Combine(Path.GetDirectoryName(recordFile), Path.GetFileNameWithoutExtension(recordFile)));
                    lock (itemLock) { m_itemsNoSortNoFilter.Add(newItem); }
                }
                catch (Exception)
                {
                    // Swallow exception
                }
            }

            // Returns once its task has started, so the sort below sees only local items at first.
            RefreshCloudBooks();

            log.Debug("Done, now sorting the items (before async)");
            lock(itemLock) {
                RefreshBooks();
            }
        }

        /// <summary>
        /// Callers hold itemLock. Registers the metadata Identifier and the title-format key; when
        /// a key is already present, the earlier document keeps it. A missing record, metadata or
        /// blank identifier skips only the id entry.
        /// </summary>
        private void RegisterDocItem(DocumentLibraryItem newItem) {
            // Add resource.uuid -> DocLibItem map if not already present
            if(newItem.ContentRecord != null && newItem.ContentRecord.Metadata != null) {
                string uuid = newItem.ContentRecord.Metadata.Identifier;
                if(!string.IsNullOrEmpty(uuid) && !docItemsById.ContainsKey(uuid)) {
                    docItemsById.Add(uuid,newItem);
                }
            }
            // Register titleKey for dupe suppression to ignore Cloud items
            string titleKey = titleKeyForLibraryDoc(newItem);
            if(titleKey!=null && !titlesLoaded.ContainsKey(titleKey)) {
                titlesLoaded.Add(titleKey,newItem);
            }
        }

        /// <summary>
        /// Create the dupe-suppression key from a (likely Lanvovex) title and format name as
        /// we use in LibraryViewModel.
        /// </summary>
        /// <param name="title">Book title or name</param>
        /// <param name="format">Format name, e.g. PDF Document</param>
        /// <returns>Key to use in dupe-suppression dictionary</returns>
        private string titleKeyForTitleFormat(string title, string format) {
            // A blank title gives no key, so such items take no part in duplicate suppression.
            // Example: title "My Book" with format "PDF Document" gives "my book_pdf document".
            if(string.IsNullOrWhiteSpace(title)) return null;
            string key = title + "_" + format;
            key = key.ToLower();
            return key;
        }

        /// <summary>
        /// Create key string from a DocumentLibraryItem as per titleKeyForTitle.
        /// Handles the different ways title is stored on locally-created vs.
        /// Lanvovex-created (cloud _C) items.
        /// </summary>
        /// <param name="ldoc">DocumentLibraryItem to generate key from.</param>
        /// <returns>Key to use on LibraryViewModel titlesLoaded map.</returns>
        private string titleKeyForLibraryDoc(DocumentLibraryItem ldoc) {
            // Prefers the item's Name and falls back to the metadata title only when Name is
            // empty; with neither present the key is null.
            string name = ldoc.Name;
            if(string.IsNullOrEmpty(name)) {
                if(ldoc.ContentRecord == null || ldoc.ContentRecord.Metadata == null) return null;
                name = ldoc.ContentRecord.Metadata.Title;
            }
            string type = ldoc.TypeCharacteristics.TypeName;
            return titleKeyForTitleFormat(name,type);
        }

        /// <summary>
        /// Retrieves the user's cloud bookshelf from Lanvovex and creates
        /// LibraryItem representations that can be displayed.
        /// Called by doc-loading methods, but is a no-op if there is no
        /// login data in Persistent storage.
        /// GetCoverImage which gets graphics from Lanvovex to use as thumbnails
        /// is called from a background Task so that delays in getting images
        /// don't hold up the whole UI or initial doc/bookshelf-fetch activity.
        /// </summary>
        public void RefreshCloudBooks()
        {
            // Checked before starting the task; clearing Status here removes the "Refreshing
            // library" text set by RefreshItems.
            if(string.IsNullOrWhiteSpace(TormeRa.Settings.PersistentSettings.Instance.LanvovexUserId)) {
                log.Debug("No cloud login credentials stored - RefreshCloudBooks() is a no-op");
                this.Status = null;
                return;
            }
            this.Status = "Refreshing bookshelf";
            Task.Run(() => {
                // The user id is read again inside the task before any network call.
                if(!string.IsNullOrWhiteSpace(TormeRa.Settings.PersistentSettings.Instance.LanvovexUserId)) {
                    log.Debug("Have Lanvovex credentials - login/book fetch");
                    lanvovexBookList = DeviceApi.GetUserBooks();
                    // A null response leaves the master list and lanvovexBooksByUuid as they were.
                    if(lanvovexBookList == null) {
                        log.Debug("GetUserBooks() returned null, problem logging in..?");
                        this.Status = null;
                        return;
                    }
                    log.Info("{0} books returned for {1} (id:{2}); ",lanvovexBookList.total,lanvovexBookList.username,lanvovexBookList.userid);
                    List<LanvovexBook> books = lanvovexBookList.books;
                    // Books without a resourceid are left out of the map; the remaining resourceid
                    // values must be unique, because ToDictionary rejects a repeated key.
                    lanvovexBooksByUuid = books.Where(b => !string.IsNullOrEmpty(b.resourceid)).ToDictionary(b => b.resourceid);
                    // Each book takes one of three paths: it is attached to a loaded document with
                    // the same resource id, it is attached to a local document with the same
                    // title-format key, or it becomes a new placeholder.
                    foreach(LanvovexBook kb in books.ToArray()) {
                        string resId = kb.resourceid;
                        lock(itemLock) {
                            if(!string.IsNullOrEmpty(resId) && docItemsById.ContainsKey(resId)) {
                                log.Debug("Book is loaded, attaching to docItem: {0} {1} - {2} '{3}' ({4})",kb.resourceid,kb.id,kb.isbn,kb.title,kb.publisher);
                                docItemsById[resId].LanvovexBook = kb;
                                continue;
                            }
                            // "pdf" in any case maps to the PDF type name and every other format
                            // to the EPUB type name, the same TypeName strings local items use in
                            // their keys. Example: a "PDF" book titled "Atlas" gives key "atlas_"
                            // plus the lowercased PdfTypeName.
                            string formatName = kb.format.Equals("pdf",StringComparison.InvariantCultureIgnoreCase) ? App.GetString("PdfTypeName") : App.GetString("EPubTypeName");
                            string tkey = titleKeyForTitleFormat(kb.title,formatName);
                            if(tkey != null && titlesLoaded.ContainsKey(tkey)) {
                                log.Warn("Cloud item with title_format already local - linking on theory that this is from earlier version: {0} {1} '{2}' ({3}) tkey: {4}",kb.id,kb.isbn,kb.title,kb.publisher, tkey);
                                titlesLoaded[tkey].LanvovexBook = kb;
                                continue;
                            }
                        }
                        // The placeholder is built outside the lock and added under it, so the UI
                        // can read Thumbnails meanwhile.
                        LanvovexCloudLibraryItem kct = new LanvovexCloudLibraryItem(kb);
                        lock(itemLock) {
                            m_itemsNoSortNoFilter.Add(kct);
                        }
                        // Get cover image in background, as this call can take significant time.
                        Task.Run(() => { // this is a task within a task -- GetCoverImage returns and then we use its image to get the bk item for the thumbnail.
                            // Each placeholder gets its own cover task, and every finished cover
                            // triggers a Thumbnails refresh. The foreach variable kb is a fresh
                            // variable per iteration, so each closure sees its own book.
                            ImageSource img = GetCoverImage(kb.id.ToString());
                            kct.SetCoverImage(img);
                            NotifyPropertyChanged("Thumbnails");
                        });
                    }
                    // Runs on the background thread; RefreshBooks takes the lock and raises the
                    // change notification from there.
                    RefreshBooks();
                    this.Status = null;
                }
            });
        }

        /// <summary>
        /// Get ImageSource for a book. First look in the Lanvovex cache folder to see if this
        /// item has already been retrieved and saved; if not, retrieve it (we should have an
        /// Internet connection) and save to the cover cache.
        /// </summary>
        /// <param name="kid">Lanvovex book id (integer) as string.</param>
        /// <returns>ImageSource for the cover, which is used in LibraryThumbnail.xaml.</returns>
        private ImageSource GetCoverImage(string kid) {
            // Covers are cached by book id, e.g. id 42 is stored as "42.png" in CloudCachePath.
            string filename = Path.Combine(AppSettings.CloudCachePath,kid+".png");
            bool needsRefetch = false;
            if(File.Exists(filename)) {
                try {
                    DateTime ctime = File.GetCreationTime(filename);
                    // Age is measured from the file's creation time; a cover five or more days old
                    // is deleted and fetched again. If the delete throws, needsRefetch stays false
                    // and the old file is loaded anyway.
                    if((DateTime.Now-ctime).TotalDays>=5) {
                        log.Debug("Deleting old cached cover {0} - was created {1}",filename,ctime);
                        File.Delete(filename);
                        needsRefetch = true;
                    }
                } catch(Exception x) {
                    log.Error(x,"Couldn't delete old cached cover {0}:{1}",filename,x.Message);
                }
                if(!needsRefetch) {
                    log.Debug("Loading cover from "+filename);
                    try {
                        var ix = new BitmapImage();
                        using (var stream = File.Open(filename, FileMode.Open, FileAccess.Read)) {
                            ix.BeginInit();
                            // OnLoad decodes the whole stream inside EndInit, so the file can be
                            // closed right after; Freeze lets the image be used from the UI thread
                            // although it was built on a worker thread.
                            ix.CacheOption = BitmapCacheOption.OnLoad;
                            ix.StreamSource = stream;
                            ix.EndInit();
                            ix.Freeze(); // needed to access from main thread
                        }
                        // A cached file that fails to load falls through to the download below.
                        return ix;
                    } catch(Exception x) {
                        log.Error(x,"Problem retrieving image {0}: {1}",filename,x.Message);
                    }
                }
            }
            // Now load the cover from cloud
            WebClient web = new WebClient();
            // The cover URL is built from App.LanvovexHost and the book id.
            string imageUrl = "https://" + App.LanvovexHost + "/book/cover/" + kid;
            log.Debug("Get image: " + imageUrl);
            try {
                // Any download or decode failure is logged and null is returned; callers still
                // pass that null to SetCoverImage.
                byte[] data = web.DownloadData(imageUrl);
                var ix = new BitmapImage();
                using (var stream = new MemoryStream(data)) {
                    ix.BeginInit();
                    ix.CacheOption = BitmapCacheOption.OnLoad;
                    ix.StreamSource = stream;
                    ix.EndInit();
                    ix.Freeze();
                }
                // Now write cached image
                log.Debug("  - received, frozen, saving to {0}:",filename);
                // A failed cache write is only logged; the downloaded image is still returned.
                try {
                    using (var str = new FileStream(filename, FileMode.Create)) {
                        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
                        // Re-encodes to PNG whatever format was downloaded, matching the ".png"
                        // cache name.
                        enc.Frames.Add(BitmapFrame.Create(ix));
                        enc.Save(str);
                    }
                } catch(Exception x) {
                    log.Error(x,"Failed to write cached cover to {0}: {1}",filename,x.Message);
                }
                return ix;
            } catch(Exception x) {
                log.Error(x,"Failed to retrieve cover from {0}: {1}",imageUrl,x.Message);
                return null;
            }
        }

        /// <summary>
        /// Is called from outside to request a forced reload of the cloud bookshelf.
        /// </summary>
        public void ClearCloudBooks() {
            // Rebuilds the whole library, local records included, not only the cloud items, and
            // clears the search.
            RefreshItems(isRefreshForced: true);
        }

        public void PerformAddBookCommand()
        {
            log.Info("LibraryViewModel.PerformAddBookCommand()");
            // The page can veto the command, and the same check guards the cloud import below.
            if(!m_libraryPage.ShouldProcessAddBookCommand()) {
                log.Debug("ShouldProcessAddBookCommand=false, ignoring");
                return;
            }

            OpenFileDialog ofdEpub = new OpenFileDialog();
            ofdEpub.Filter = App.GetString("OpenFileDialogFilter");
            ofdEpub.Multiselect = true;

            // The dialog service is told when the modal file dialog opens and closes.
            App.Instance.DialogService.NewDialogOpened();
            var result = ofdEpub.ShowDialog();
            App.Instance.DialogService.DialogClosed();
            if (!result.HasValue || !result.Value) {
                log.Debug("No value from OpenFileDialog, nothing to do");
                return;
            }
            foreach(string filename in ofdEpub.FileNames) {
                // Each chosen file must be a document (not an ACSM) and is only added, not opened;
                // a failing file is logged and the others are still processed.
                if(!OpenOrFulfillAndReadFile(filename,typeof(DocumentOriginalFile),false,false,true)) {
                    log.Warn("Problem loading "+filename);
                }
            }
        }

        public void PerformImportCloudCommand() {
            log.Info("LibraryViewModel.ImportCloudCommand");
            if(!m_libraryPage.ShouldProcessAddBookCommand()) {
                log.Debug("ShouldProcessAddBookCommand=false, ignoring");
                return;
            }

            GraphApi.ShowOneDriveFiles();
        }

        /// <summary>
        /// Reading this property creates the GraphApi reference if it was not created yet.
        /// </summary>
        public bool IsGraphAuthenticated { get { return GraphApi.IsAuthenticated; }}

        public void DropGraphAuth() {
            GraphApi.DropAuth();
        }

        #region Delete book in a synchronous way (for now)

        public void PerformDeleteBookCommand()
        {
            log.Info("PerformDeleteBookCommand()");
            if (!m_libraryPage.ShouldProcessDeleteBookCommand()) { return; }

            DocumentListBoxItem selectedItem = m_libraryPage.GetSelectedItem();
            if (selectedItem == null) { return; }
            log.Debug("  Asking for confirmation to delete '{0}'",selectedItem.Title);
            var confirmationDialog =
                new ConfirmationDialogBox(ConfirmationDialogs.Delete)
                {Owner = m_libraryPage.ContainingWindow};
            var result = confirmationDialog.ShowDialog();
            // Only a confirmed dialog deletes the selected item; the search is reset afterwards.
            if (result.HasValue && result.Value) {
                DeleteBook(selectedItem.LibraryItem);
                ResetSearch();
            }
        }
        #endregion

        public void PerformShowItemInfoCommand()
        {
            if (!m_libraryPage.ShouldProcessShowItemInfoCommand()) { return; }

            DocumentListBoxItem selectedItem = m_libraryPage.GetSelectedItem();
            if (selectedItem == null) { return; }
            // Modal item-info dialog given the item, the page and this view model.
            var documentLibraryDialog = new ItemInfoDialogBox(selectedItem.LibraryItem, m_libraryPage, this)
                {Owner = m_libraryPage.ContainingWindow};
            documentLibraryDialog.ShowDialog();
        }

        public void PerformOpenAcsmFileCommand()
        {
            if (!m_libraryPage.ShouldProcessOpenAscmFileCommand()) { return; }

            var ofdAcsm = new OpenFileDialog();
            ofdAcsm.Filter = App.GetString("OpenAscmFileDialogFilter");

            var result = ofdAcsm.ShowDialog();
            if (!result.HasValue || !result.Value) { return; }

            // Requires an ACSM; read keeps its default, so the fulfilled book is opened once
            // added. The boolean result is not used.
            OpenOrFulfillAndReadFile(ofdAcsm.FileName,typeof(AcsmOriginalFile));
        }

        public LibraryItem AddNewBook(FileInfo fileInfo, AcquisitionMethodType acquisitionMethodType, bool deleteOriginalFile)
        {
            // First the URI is retrieved from the path to the file
            UriBuilder contentFileUriBuilder = new UriBuilder();
            // Builds a file: URI from the full path with an empty host and passes it to the URI
            // overload.
            contentFileUriBuilder.Scheme = Uri.UriSchemeFile;
            contentFileUriBuilder.Host = string.Empty;
            contentFileUriBuilder.Path = fileInfo.FullName;
            return AddNewBook(contentFileUriBuilder.Uri, fileInfo, acquisitionMethodType, deleteOriginalFile);
        }

        public LibraryItem AddNewBook(Uri originalUri, FileInfo fileInfo, AcquisitionMethodType acquisitionMethodType, bool deleteOriginalFile)
        {
            log.Info("AddNewBook() - uri:{0} file:{1} acquisitionMethodType:{2} deleteOriginal{3}",originalUri,fileInfo.FullName,acquisitionMethodType,deleteOriginalFile);
            Uri contentFileUri = null;
            try {
                // A copy failure shows the copy error and returns null, leaving the library
                // unchanged.
                contentFileUri = CopyDocumentToDocumentFolder(originalUri,deleteOriginalFile);
            } catch(Exception x) {
                log.Error(x, "Failure while trying to copy a new book into the library folder.");
                ErrorHandler.Instance.ShowAppErrorMessage(ErrorCode.FailureToCopyDocumentToLibrary);
                return null;
            }

            // The new item points at the copy in the documents folder, while fileInfo still
            // describes the file that was added.
            LibraryItem newItem = LibraryItem.CreateNewInstance(contentFileUri, fileInfo, acquisitionMethodType);
            AddBookToCollection(newItem, acquisitionMethodType);
            return newItem;
        }

        /// <summary>
        /// Adds the item to the master list, saves it outside the lock, registers it in the lookup
        /// maps and refreshes the display. The id key here is ResourceId, where RegisterDocItem
        /// uses the metadata Identifier.
        /// </summary>
        void AddBookToCollection(LibraryItem newLibraryItem, AcquisitionMethodType acquisitionMethodType) {
            log.Info("AddBookToCollection(): New LibraryItem '{0}' - acquisition method: {1}",newLibraryItem.Name,acquisitionMethodType);

            lock(itemLock) {
                m_itemsNoSortNoFilter.Add(newLibraryItem);
            }

            newLibraryItem.Save();

            // 14 Aug 2019 - track book mappings
            lock(itemLock) {
                if(newLibraryItem is DocumentLibraryItem) {
                    DocumentLibraryItem ldoc = newLibraryItem as DocumentLibraryItem;
                    string titleKey = titleKeyForLibraryDoc(ldoc);
                    if(titleKey!=null && !titlesLoaded.ContainsKey(titleKey)) { titlesLoaded.Add(titleKey,ldoc); }
                    string resId = ldoc.ResourceId;
                    if(resId!=null && !docItemsById.ContainsKey(resId)) {
                        docItemsById.Add(resId,ldoc);
                    }
                }
            }

            RefreshBooks();
        }

        public void DeleteBook(LibraryItem item)
        {
            // Cloud placeholders are not deleted by this method.
            if(item is LanvovexCloudLibraryItem) return; // Not up to this

            log.Info("DeleteBook() on LibraryItem '{0}' ({1}) - added {2}",item.Name,item.Author,item.AddDate);
            // Deleting the book currently in the reader unloads it and clears the remembered last
            // document name.
            if (ReferenceEquals(this.NowReadingItem, item)) {
                this.NowReadingItem = null;
                TormeRa.Settings.PersistentSettings.Instance.LastDocumentName = string.Empty;
                Locator.ReaderViewModel.UnloadBook();
            }

            LanvovexCloudLibraryItem cloudReplacement = null;

            // 14 Aug 2019 - replace Cloud-fulfilled item in dupe suppression
            if(item is DocumentLibraryItem && ((DocumentLibraryItem)item).LanvovexBook != null ) {
                DocumentLibraryItem dliDoc = item as DocumentLibraryItem;
                log.Debug("Replacing removed cloud-downloaded docitem {0} ('{1}' - {2}) with LanvovexCloudLibraryItem",dliDoc.LanvovexBook.id,dliDoc.LanvovexBook.title,dliDoc.LanvovexBook.resourceid);
                cloudReplacement = new LanvovexCloudLibraryItem(dliDoc.LanvovexBook);
            }

            lock(itemLock) {
                // The replacement takes the same index in the master list; an item not in the list
                // changes nothing here but is still deleted below.
                int itemIndex = m_itemsNoSortNoFilter.IndexOf(item);
                if(itemIndex>=0 && cloudReplacement!=null) {
                    m_itemsNoSortNoFilter[itemIndex] = cloudReplacement;
                } else if (itemIndex >= 0) {
                    m_itemsNoSortNoFilter.RemoveAt(itemIndex);
                }
            }

            if(cloudReplacement!=null) {
                // The replacement's cover is fetched in the background, as in RefreshCloudBooks.
                Task.Run(() => {
                    ImageSource img = GetCoverImage(cloudReplacement.LanvovexBook.id.ToString());
                    cloudReplacement.SetCoverImage(img);
                    NotifyPropertyChanged("Thumbnails");
                });
            }

            // The display is refreshed before item.Delete runs, so the item disappears from the
            // page first.
            RefreshBooks();

            item.Delete();
        }

        #region Helper methods

        public void SwitchOrder(DocumentLibraryOrder newOrder)
        {
            log.Info("SwitchOrder: {0}",newOrder);
            // The comparer is shared with RefreshBooks, so the new order applies to every later
            // refresh too.
            m_documentLibraryItemComparer.Order = newOrder;

            lock(itemLock) {
                RefreshBooks();
            }
        }

        public void EnterDeleteMode()
        {
            log.Info("EnterDeleteMode()");
            // Thumbnails are rebuilt with the flag passed to each list box item.
            m_deleteModeOn = true;
            NotifyPropertyChanged("Thumbnails");
        }

        public void ExitDeleteMode()
        {
            log.Info("ExitDeleteMode()");
            m_deleteModeOn = false;
            NotifyPropertyChanged("Thumbnails");
        }

        /// <summary>
        /// Returns the URI pointing at the copied file in the Lanvovex application's
        /// Documents folder.
        /// </summary>
        /// <param name="uri">URI for a book being added to TormeRa.</param>
        /// <param name="deleteOriginalFile">If true, the original file is removed from its existing filesystem location.</param>
        /// <returns>New URI for the file after it has been copied to the library.</returns>
        Uri CopyDocumentToDocumentFolder(Uri uri, bool deleteOriginalFile)
        {
            log.Info("CopyDocumentToDocumentFolder: URI:{0} deleteOriginalFile:{1}",uri,deleteOriginalFile);
            // The target keeps the source file name inside DocumentsPath, renamed with the repeat
            // suffix when taken.
            var fullFilename = Path.Combine(AppSettings.DocumentsPath, Path.GetFileName(uri.LocalPath));
            while (File.Exists(fullFilename)) {
                var filenameWithoutExtension = Path.GetFileNameWithoutExtension(fullFilename);
                var extension = Path.GetExtension(fullFilename);
                fullFilename = Path.Combine(AppSettings.DocumentsPath, filenameWithoutExtension + c_repeatedNameSuffix + extension);
            }

            log.Debug("  Copy {0} to {1}",uri.LocalPath,fullFilename);
            // Copy failures propagate to AddNewBook, which reports them.
            File.Copy(uri.LocalPath,fullFilename);
            if (deleteOriginalFile)
            {
                // A failed delete of the original is only logged; the copy is kept and its URI is
                // still returned.
                try {
                    log.Debug("  Delete original: "+uri.LocalPath);
                    File.Delete(uri.LocalPath);
                }
                catch(Exception x) {
                    log.Error(x, "Exception while trying to erase the original file for a new document.");
                }
            }

            UriBuilder contentFileUriBuilder = new UriBuilder();
            contentFileUriBuilder.Scheme = Uri.UriSchemeFile;
            contentFileUriBuilder.Host = string.Empty;
            contentFileUriBuilder.Path = fullFilename;
            log.Debug("  Returning new URI " + contentFileUriBuilder.Uri);
            return contentFileUriBuilder.Uri;
        }

        public void OpenFileFromUrl(string url) {
            log.Debug("OpenFileFromUrl: " + url);
            // The acquisition command gets this view model and the UI dispatcher; its result is
            // only logged.
            FennovanLinkFileAcquisitionCommand blfac = new FennovanLinkFileAcquisitionCommand(url, this, Application.Current.Dispatcher,false);
            if (blfac.Execute()) {
                log.Debug("Seems we successfuly executed on URL "+url);
            }
        }

        /// <summary>
        /// Called when arguments have been passed on the command lines passed either
        /// on a new call to TormeRa by Windows (from links in Edge or doc file
        /// association), or at first startup of the app.
        /// </summary>
        /// <param name="filename">Local filename of a book file, an ACSM or LCPL file.</param>
        /// <param name="read">True if a book or ACSM fulfillment should be opened for reading,
        /// false if it should simply be added to the library.</param>
        /// <param name="isTempFile">Whether this is in a temporary location, useful for
        /// Adobe ACSMs that can be discarded after fulfillment.</param>
        /// <returns>False if we cannot support this type of launch;
        /// e.g. it is not a valid kind of filename.</returns>
        public bool OpenOrFulfillAndReadFile(string filename, Type requiredDocType = null, bool read = true, bool isTempFile = false, bool isInternal = true) {
            // CreateOriginalFile picks the file type; only ACSM and document files continue,
            // anything else, null included, returns false.
            OriginalFile origFile = OriginalFile.CreateOriginalFile(filename, this, isTempFile, isInternal);
            ProgressBarDialogBox pbar = null;
            if(!(origFile is AcsmOriginalFile) && !(origFile is DocumentOriginalFile)) {
                log.Warn("  OriginalFile is {0} - not opening",origFile==null ? "null" : origFile.GetType().Name);
                return false;
            }
            // When the caller needs one type, the other type shows a matching message and returns
            // false.
            if (requiredDocType!=null) {
                if(requiredDocType==typeof(AcsmOriginalFile) && !(origFile is AcsmOriginalFile)) {
                    App.DisplaySimpleMessage("NotAcsmFileTitle","NotAcsmFileMessage");
                    return false;
                } else if(requiredDocType==typeof(DocumentOriginalFile) && !(origFile is DocumentOriginalFile)) {
                    App.DisplaySimpleMessage("NotDocumentFileTitle","NotDocumentFileMessage");
                    return false;
                }
            }

            // Reads the ACSM as UTF-8 text and takes what lies between "<resource>" and the next
            // "</resource>", e.g. "<resource>abc</resource>" gives "abc". A known id shows the
            // duplicate message and stops. Any exception, such as a missing closing tag making
            // Substring throw, is logged and intake continues.
            if(origFile is AcsmOriginalFile) {
                log.Debug("Pre-checking ACSM file for already-loaded UUID");
                try {
                    byte[] acsmBytes = File.ReadAllBytes(filename);
                    string acsmText = Encoding.UTF8.GetString(acsmBytes);
                    int startPos = acsmText.IndexOf("<resource>");
                    if(startPos>0) {
                        startPos = startPos + "<resource>".Length;
                        int endPos = acsmText.IndexOf("</resource>",startPos);
                        string resId = acsmText.Substring(startPos,endPos-startPos);
                        if(docItemsById.ContainsKey(resId)) {
                            log.Info("UUID {0} already exists in library (doc item) - blocking ACSM intake",resId);
                            App.DisplaySimpleMessage("DupeFulfillmentTitle","DupeFulfillmentMessage");
                            return false;
                        }
                    }
                } catch(Exception x) {
                    log.Error(x,"Pre-checking ACSM file for UUID failed");
                }
                // Both file types show a progress dialog on its own thread while the file is
                // added.
                pbar = ProgressBarThreadStart(App.GetString("ProgressBarStatusOpeningAcsm"), -1);
            } else if(origFile is DocumentOriginalFile) {
                pbar = ProgressBarThreadStart(App.GetString("ProgressBarStatusOpeningDocument"), -1);
            }

            try {
                // AddOriginalFile failing or throwing returns false; the finally block closes the
                // progress dialog on every path.
                if(!origFile.AddOriginalFile()) {
                    log.Error("AddOriginalFile returned false for {0}",filename);
                    return false;
                } else {
                    log.Debug("AddOriginalFile successful.");
                    //Remove Cloud items that are dupes
                    if (App.Instance.Library.LastFulfilledItem != null)
                    {
                        log.Debug("Have a LastFulfilledItem, try to clean any dupes..");
                        // Removes a cloud placeholder that duplicates the book just fulfilled.
                        this.CleanCloudDupes(App.Instance.Library.LastFulfilledItem);
                    }
                }
            } catch(Exception x) {
                log.Error(x, "Failed to AddOriginalFile on {0}: {1}",filename,x.Message);
                return false;
            } finally {
                pbar.Done();
                pbar = null;
            }
            // The book is opened only after it was added and the dialog closed.
            if(read) {
                log.Debug("Successfully added original file; opening for reading");
                origFile.OpenOriginalFile(); 
            }
            return true;
        }

        /// <summary>
        /// Removes at most one placeholder per strategy. For a cloud-linked document it matches by
        /// book id; otherwise it matches the metadata Identifier against resourceid. If neither
        /// removed anything, it matches a case-insensitive Name with an exact type name.
        /// </summary>
        private void CleanCloudDupes(LibraryItem litem) {
            string litemType = litem.TypeCharacteristics.TypeName;
            bool hasCleaned = false;
            if(litem is DocumentLibraryItem) {
                DocumentLibraryItem di = litem as DocumentLibraryItem;
                if(di.LanvovexBook!=null) { // it's a LanvovexDoc
                    LibraryItem dupe = m_itemsNoSortNoFilter.FirstOrDefault(i => i is LanvovexCloudLibraryItem && (i as LanvovexCloudLibraryItem).LanvovexBook.id==di.LanvovexBook.id);
                    if(dupe!=null) {
                        log.Debug("Deleting cloud item that dupes loaded library item (by id "+di.LanvovexBook.id+")");
                        lock(itemLock) { m_itemsNoSortNoFilter.Remove(dupe); RefreshBooks(); }
                        hasCleaned = true;
                    }
                } else if(di.ContentRecord!=null && di.ContentRecord.Metadata!=null) { // If a normal epub book, use uuid
                    string uuid = di.ContentRecord.Metadata.Identifier;
                    LibraryItem dupe = m_itemsNoSortNoFilter.FirstOrDefault(i => i is LanvovexCloudLibraryItem && (i as LanvovexCloudLibraryItem).LanvovexBook.resourceid==uuid);
                    if(dupe!=null) {
                        log.Debug("Deleting cloud item that dupes loaded library item (by UUID " + uuid + ")");
                        log.Warn("ID should have worked before UUID fallback...");
                        lock(itemLock) { m_itemsNoSortNoFilter.Remove(dupe); RefreshBooks(); }
                        hasCleaned = true;
                    }
                }
            }
            if(!hasCleaned) { // Try common book name and ext
                LibraryItem dupe = m_itemsNoSortNoFilter.FirstOrDefault(m => m is LanvovexCloudLibraryItem && m.Name.Equals(litem.Name,StringComparison.InvariantCultureIgnoreCase) && m.TypeCharacteristics.TypeName.Equals(litemType));
                if(dupe!=null) {
                    log.Debug("Deleting cloud item that dupes loaded library item by title+format");
                    log.Warn("Other options should have worked first");
                    lock(itemLock) { m_itemsNoSortNoFilter.Remove(dupe); RefreshBooks(); }
                }
            }
        }

        /// <summary>
        /// Retrieve Lanvovex metadata - see RefreshCloudBooks().
        /// </summary>
        /// <param name="uuid">Resource ID of an item to find the books model metadata for.</param>
        /// <returns>Now-known Lanvovex metadata for this file, possibly null.</returns>
        public LanvovexBook FindLanvovexMetadataByResourceId(string uuid) {
            // A null uuid makes ContainsKey throw, so callers must pass a value.
            if(!lanvovexBooksByUuid.ContainsKey(uuid)) return null; //if books haven't been loaded
            return lanvovexBooksByUuid[uuid];
        }

        public LibraryItem IsIdenticalOriginalFilePresent(FileInfo fileInfo)
        {
            lock(itemLock) {
                // Matches on the exact full path and an equal UTC last-write time; items with no
                // stored timestamp never match. Returns the first match or null.
                return m_itemsNoSortNoFilter
                        .FirstOrDefault(i => i.OriginalFilename == fileInfo.FullName && i.OriginalTimestamp!=null
                                && i.OriginalTimestamp.Value == fileInfo.LastWriteTimeUtc);
            }
        }

        /// <summary>
        /// <para>When a library item is not an instance of DocumentLibraryItem, we need to know which it is.</para>
        /// <para>When not supported, only information about the file main document type is available.</para>
        /// <para>We need to create a new Windows Runtime instance out of it to handle it appropriately.</para>
        /// <para>The new item is added to the collection and the previous one is deleted.</para>
        /// </summary>
        /// <param name="libraryItem"></param>
        /// <returns></returns>
        public DocumentLibraryItem GetDocumentLibraryItem(LibraryItem libraryItem)
        {
            log.Info("GetDocumentLibraryItem for libraryItem: "+libraryItem.Name);
            // Loaded documents are returned unchanged; any other type besides
            // UnloadedDocumentLibraryItem throws, so cloud placeholders must not reach here.
            if (libraryItem is DocumentLibraryItem) { return libraryItem as DocumentLibraryItem; }

            if (!(libraryItem is UnloadedDocumentLibraryItem)) { throw new InvalidDataException("We found an unknown subclass of LibraryItem."); }
            log.Info("GetDocumentLibraryItem: " + libraryItem.GetType().Name);
            UnloadedDocumentLibraryItem unloadedDocument = libraryItem as UnloadedDocumentLibraryItem;
            Uri contentFileUri = unloadedDocument.CreateUri();
            DocumentTypeCharacteristics characteristics = unloadedDocument.TypeCharacteristics;
            // The loader gets the content URI string, the MIME type from the item's type
            // characteristics and false.
            DocumentLoader loader = new DocumentLoader(contentFileUri.ToString(), characteristics.GetMimeType(), false);
            IntPtr documentHandle = loader.Load();

            // A zero handle means loading failed: null is returned and the unloaded record stays
            // in the library.
            if (documentHandle == IntPtr.Zero) { return null; }

            // At this point we have a document where we didn't have one previously:
            // an Epub document.
            DocumentLibraryItem newDocumentLibraryItem = null;
            try {
                // The loader's password is passed to the new item.
                newDocumentLibraryItem = new DocumentLibraryItem(documentHandle, contentFileUri, unloadedDocument.CreateFileInfo(),
                        characteristics, loader.Password);
            }
            catch (Exception e) {
                log.Error(e, "Exception while trying to create a DocumentLibraryItem when replacing an UnloadedDocumentLibraryItem.");
                // The native handle is disposed on failure, so nothing keeps the document open.
                NativeCommandExecutor.Instance.DisposeDocument(documentHandle);
                return null;
            }

            // Swap order: remove the unloaded record, add and save the new item, then detach and
            // delete the old record.
            lock(itemLock) {
                m_itemsNoSortNoFilter.Remove(unloadedDocument);
            }
            AddBookToCollection(newDocumentLibraryItem, unloadedDocument.AcquisitionMethod);
            unloadedDocument.DetachFile();
            unloadedDocument.Delete();

            // The native handle is released once the new item has been built.
            NativeCommandExecutor.Instance.DisposeDocument(documentHandle);

            return newDocumentLibraryItem;
        }

        public void UpdateAuthorizationIndicators()
        {
            log.Debug("Update authorization indicators - OnPropertyChanged for 'AuthorizeMenuOptionLabel'");
            // Raises a change for the bound AuthorizeMenuOptionLabel.
            NotifyPropertyChanged("AuthorizeMenuOptionLabel");
        }

        /// <summary>
        /// The dialog last created by ProgressBarThreadStart; each start overwrites it.
        /// </summary>
        public ProgressBarDialogBox ProgressBar {
            get { return m_progressBar; }
        }

        private ProgressBarDialogBox m_progressBar;

        /// <summary>
        /// <para>Called when a Cloud item is double-clicked in the Library. This starts the process
        /// of downloading the ACSM file, then the book if it is an ACSM-protected item.</para>
        /// </summary>
        /// <param name="kitem">LanvovexCloudLibraryItem clicked on in the Library.</param>
        public void FulfillCloudItem(LanvovexCloudLibraryItem kitem) {
            log.Info("Fulfilling cloud item '{0}' ({1}) {2}",kitem.Name,kitem.LanvovexBook.id,kitem.LanvovexBook.isbn);
            // The Fulfiller is told which book is being fulfilled before the download, and the
            // value is cleared again on both early-failure paths.
            App.Instance.Fulfiller.CurrentFulfillmentLanvovexBook = kitem.LanvovexBook;

            m_progressBar = ProgressBarThreadStart(App.GetString("ProgressBarStatusDownloadingAcsm"), -1);
            // The download runs on the calling thread; the progress dialog stays responsive
            // because it has its own thread.
            string acsmFile = DeviceApi.DownloadFulfillmentFile(kitem.LanvovexBook);
            if(acsmFile==null) {
                log.Warn("Failed to get acsm file for item");
                m_progressBar.Done();
                App.Instance.Fulfiller.CurrentFulfillmentLanvovexBook = null;
                App.DisplaySimpleMessage("NotDocumentFileTitle","NotDocumentFileMessage");
                return;
            }
            m_progressBar.SetText(App.GetString("ProgressBarStatusCreatingContentRecord"), -1);
            log.Debug("Have acsm: "+acsmFile);

            OriginalFile origFile = OriginalFile.CreateOriginalFile(acsmFile, this, false, true);
            // A downloaded file that is not an ACSM shows the not-ACSM message and leaves the
            // placeholder listed.
            if(origFile==null || !(origFile is AcsmOriginalFile)) {
                log.Warn("Not an AcsmOriginalFile?");
                m_progressBar.Done();
                App.Instance.Fulfiller.CurrentFulfillmentLanvovexBook = null;
                App.DisplaySimpleMessage("NotAcsmFileTitle","NotAcsmFileMessage");
                return;
            }

            // Remove cloud item
            lock(itemLock) {
                m_itemsNoSortNoFilter.Remove(kitem);
                RefreshBooks();
            }
            log.Info("Successfully created AcsmOriginalFile - call AddOriginalFile()");
            // A failed fulfilment puts the same placeholder object back.
            if(!origFile.AddOriginalFile()) {
                // Not fulfilled: the book stays on the cloud bookshelf
                lock(itemLock) {
                    m_itemsNoSortNoFilter.Add(kitem);
                    RefreshBooks();
                }
            }
            // The progress dialog is closed whether fulfilment succeeded or not.
            m_progressBar.Done();

            log.Debug("Finished LibraryViewModel mainthread code");
        }

        public ProgressBarDialogBox ProgressBarThreadStart(string title, int initProgress) {
            // The caller blocks on this event until the dialog object exists on the new thread.
            var pbarConstructed = new ManualResetEventSlim();
            var pbart = new Thread(() => {
                log.Debug("Creating progressBar on new UI thread, in LibraryViewModel: "+title+" @ "+initProgress);
                m_progressBar = new ProgressBarDialogBox(title,initProgress);
                // Signalled before Show, so the returned dialog may not be visible yet.
                pbarConstructed.Set();
                log.Debug("Show()ing progressBar");
                m_progressBar.Show();
                log.Debug("Running dispatcher");
                // Runs the new thread's own dispatcher loop, which keeps the dialog alive and
                // responsive independently of the caller's thread.
                Dispatcher.Run();
                log.Debug("... after Dispatcher.Run()");
            });
            // WPF windows need an STA thread.
            pbart.SetApartmentState(ApartmentState.STA); // needs to be STA or throws an error
            pbart.Start();
            log.Debug("progressBar thread started; wait on pbarConstructed");
            pbarConstructed.Wait();
            pbarConstructed.Dispose();
            return m_progressBar;
        }

    /// <summary>
    /// Searches only documents registered with a title key and returns the first whose ResourceId
    /// equals either id, or null. Iterates a snapshot of the dictionary.
    /// </summary>
    public DocumentLibraryItem GetBookFromAdobeId(string adobeUuid, string identifier) {
            DocumentLibraryItem cli = null;
            foreach(var kv in titlesLoaded.ToArray()) {
                if(kv.Value.ResourceId==adobeUuid || kv.Value.ResourceId==identifier) {
                    cli = kv.Value;
                    break;
                }
            }
            return cli;
        }

        public async Task HandleProtocolActivation()
        {
            // Handles ACSM, URL and identifier activations; any other activation type is left in
            // place untouched.
            ExternalActivationBase externalActivation = ((App)Application.Current).ExternalActivation;
            if (externalActivation != null)
            {
                ExternalActivationAcsm externalActivationAcsm = externalActivation as ExternalActivationAcsm;
                if (externalActivationAcsm != null)
                {
                    await HandleExternalActivationAcsm(externalActivationAcsm);
                }
                else
                {
                    ExternalActivationUrl externalActivationUrl = externalActivation as ExternalActivationUrl;
                    if (externalActivationUrl != null)
                    {
                        HandleExternalActivationUrl(externalActivationUrl);
                    }
                    else if (externalActivation is ExternalActivationIdentifier)
                    {
                        await HandleExternalActivationIdentifier((ExternalActivationIdentifier)externalActivation);
                    }
                }
            }
        }

        private async Task HandleExternalActivationAcsm(ExternalActivationAcsm externalActivationAcsm)
        {
            try
            {
                // Item1 and Item2 are the ids compared with local documents; Item3 is the ACSM
                // content saved when the user chooses to download.
                var acsmResult = await AcsmService.Download(externalActivationAcsm.Url);
                string fileName = Path.GetFileName(new Uri(externalActivationAcsm.Url).LocalPath);

                //We need to wait until the UI is totally loaded
                await Task.Delay(500);

                // A book already in the library is opened; otherwise the user is asked, and
                // declining clears the pending location.
                LibraryItem libraryItem = GetBookFromAdobeId(acsmResult.Item1, acsmResult.Item2);
                if (libraryItem==null) {
                    if (AskDownloadBook()) {
                        string acsmPath = AcsmService.SaveAcsmToTemporaryFolder(fileName, acsmResult.Item3);
                        OpenOrFulfillAndReadFile(acsmPath);
                    } else {
                        ((App)Application.Current).ExternalActivationLocation = null;
                    }
                } else {
                    await OpenBook(libraryItem);
                }
            }
            catch (Exception e) {
                // Any failure clears the pending location and shows the ACSM error; the finally
                // block always clears the activation.
                log.Error(e, "LibraryViewModel - HandleExternalActivationAcsm");
                ((App)Application.Current).ExternalActivationLocation = null;
                App.DisplaySimpleMessage("Library_ErrorAccessingAcsmTitle", "Library_ErrorAccessingAcsmMessage");
            }
            finally {
                ((App)Application.Current).ExternalActivation = null;
            }
        }

        /// <summary>
        /// Opens the library's book whose server id is the link's identifier, downloading it first
        /// when it is still on the cloud bookshelf.
        /// </summary>
        private async Task HandleExternalActivationIdentifier(ExternalActivationIdentifier externalActivationIdentifier)
        {
            try
            {
                // The link's integer identifier is matched against the cloud book id of local
                // documents and placeholders.
                LibraryItem libraryItem = GetBookFromLanvovexId(externalActivationIdentifier.Identifier);
                if (libraryItem == null) {
                    App.DisplaySimpleMessage("Library_ExternalLinkInvalidTitle", "Library_ExternalLinkInvalidMessage");
                    return;
                }
                if (libraryItem is LanvovexCloudLibraryItem) {
                    FulfillCloudItem((LanvovexCloudLibraryItem)libraryItem);
                    // Looked up again because a successful fulfilment removes the placeholder the
                    // first lookup returned.
                    libraryItem = GetBookFromLanvovexId(externalActivationIdentifier.Identifier);
                }
                // A failed download has told the user already and leaves the cloud item
                if (libraryItem != null && !(libraryItem is LanvovexCloudLibraryItem)) {
                    await OpenBook(libraryItem);
                }
            }
            catch (Exception e) {
                log.Error(e, "LibraryViewModel - HandleExternalActivationIdentifier");
            }
            finally {
                // The book's open is awaited above: a location still here belongs to no book.
                ((App)Application.Current).ExternalActivation = null;
                ((App)Application.Current).ExternalActivationLocation = null;
            }
        }

        private LibraryItem GetBookFromLanvovexId(int id) {
            lock(itemLock) {
                // Returns whichever matching item, local document or placeholder, comes first in
                // the master list.
                return m_itemsNoSortNoFilter.FirstOrDefault(i =>
                    (i is DocumentLibraryItem && ((DocumentLibraryItem)i).LanvovexBook != null && ((DocumentLibraryItem)i).LanvovexBook.id == id)
                    || (i is LanvovexCloudLibraryItem && ((LanvovexCloudLibraryItem)i).LanvovexBook.id == id));
            }
        }

        private static bool AskDownloadBook() {
            // Returns the user's answer to a yes/no prompt.
            return App.DisplaySimpleQuestion("Library_AskDownloadBookTitle", "Library_AskDownloadBookMessage");
        }

        private void HandleExternalActivationUrl(ExternalActivationUrl externalActivationUrl)
        {
            try
            {
                // Errors clear the pending location; the activation itself is cleared on every
                // path.
                OpenFileFromUrl(externalActivationUrl.Url);
            }
            catch (Exception e)
            {
                log.Error(e, "LibraryViewModel - HandleExternalActivationUrl");
                ((App)Application.Current).ExternalActivationLocation = null;
            }
            finally
            {
                ((App)Application.Current).ExternalActivation = null;
            }
        }
        #endregion

        /// <summary>
        /// Takes the lock itself and walks a snapshot of the master list. It is called from both
        /// the UI and background threads, and raises the change notification after releasing the
        /// lock.
        /// </summary>
        private void RefreshBooks()
        {
            lock (itemLock)
            {
                m_items.Clear();
                foreach (LibraryItem currentLibraryItem in m_itemsNoSortNoFilter.ToArray())
                {
                    AddBookToDisplayIfMeetCriteria(currentLibraryItem);
                }

                m_items.Sort(m_documentLibraryItemComparer);

                // Computed after filtering, so an empty search result also counts as no book.
                HasNoBook = !m_items.Any();
            }

            NotifyPropertyChanged("Thumbnails");
        }

        private void AddBookToDisplayIfMeetCriteria(LibraryItem libraryItem)
        {
            if (!IsValidCurrentFilter(libraryItem))
            {
                return;
            }

            m_items.Add(libraryItem);
        }

        private bool IsValidCurrentFilter(LibraryItem libraryItem)
        {
            // A null or whitespace-only term shows every item; otherwise IsMatchSearch gets the
            // untrimmed term.
            return string.IsNullOrEmpty(SearchTerm?.Trim())
                || libraryItem.IsMatchSearch(SearchTerm);
        }

        private void ResetSearch()
        {
            // Goes through the SearchTerm setter, which re-filters the display when the value
            // changes.
            SearchTerm = string.Empty;
            IsSearchModeEnabled = false;
        }

        private void DownloadEpubPageNamesIfAny(DocumentLibraryItem documentLibraryItem)
        {
            // Only cloud-linked non-PDF books get page names, and only while the network flag is
            // set; a cached file for the book id skips the call.
            if (documentLibraryItem.LanvovexBook != null && !documentLibraryItem.LanvovexBook.IsPdf && _isInternetAvailable)
            {
                // One file per cloud book id, e.g. id 42 is stored as "42.json" in
                // EpubPageNamesPath.
                var fullPath = Path.Combine(AppSettings.EpubPageNamesPath, $"{documentLibraryItem.LanvovexBook.id}.json");
                if (!File.Exists(fullPath))
                {
                    var epubPageNamesJson = DeviceApi.GetEpubPageNames(documentLibraryItem.LanvovexBook);
                    epubPageNamesJson = ValidateEpubPageNamesMap(epubPageNamesJson);
                    // Only a valid map is written, so an invalid response is requested again the
                    // next time the book opens.
                    if (epubPageNamesJson != null)
                    {
                        File.WriteAllText(fullPath, epubPageNamesJson);
                    }
                }
            }
        }

        private static string ValidateEpubPageNamesMap(string epubPageNamesJson)
        {
            // Returns the input unchanged when it parses as a non-empty list whose every entry has
            // both Name and Cfi, otherwise null.
            var validatedMap = epubPageNamesJson;

            try
            {
                var epubPageNames = JsonConvert.DeserializeObject<List<EpubPageNameOnlyDeserialization>>(epubPageNamesJson);
                foreach (var epubPageName in epubPageNames)
                {
                    if (string.IsNullOrEmpty(epubPageName.Name) || string.IsNullOrEmpty(epubPageName.Cfi))
                    {
                        validatedMap = null;
                        break;
                    }
                }

                // "[]" parses to an empty list and is rejected here.
                if (!epubPageNames.Any())
                {
                    validatedMap = null;
                }
            }
            catch
            {
                // Unparseable text and null input both end here as null, and so does the JSON
                // literal "null", whose null list throws in the loop.
                validatedMap = null;
            }

            return validatedMap;
        }
    }
}
