/*
 * Keeps a book's annotations (highlights, notes and bookmarks) in a per-book SQLite file. It
 * mirrors them in a sorted in-memory list that drives highlighting in the reader's document, and
 * reconciles both with a server through DeviceApi. Load subscribes to the reader's events, opens
 * the database, reads every row not marked for deletion into memory and starts a sync. Public add,
 * update and delete calls first write the row with a SyncStatus of MarkForCreate, MarkForUpdate or
 * MarkForDelete, then start a sync that pushes those marks and pulls server changes. The in-memory
 * list, the database rows and the document's highlights are tied together by each annotation's
 * LocalId and by Range.Index, which is kept equal to the list position.
 */
using TormeRa.Infractructure;
using TormeRa.Interop;
using TormeRa.Lanvovex;
using TormeRa.Settings;
using TormeRa.ViewModels;
using NLog;
using SQLite.Net;
using SQLite.Net.Async;
using SQLite.Net.Interop;
using SQLite.Net.Platform.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Size = System.Windows.Size; // Disambiguate Size

namespace TormeRa.DocumentDescription
{
    public class AnnotationFile : DocumentFile
    {
        /// <summary>
        /// Appended to the book's file name, so "novel.epub" maps to "novel.epub.annot.sqlite"
        /// inside AppSettings.AnnotationsPath.
        /// </summary>
        private const string AnnotationExtension = ".annot.sqlite";
        /// <summary>
        /// In-memory annotations, re-sorted by the current comparer on every add or removal so each
        /// Range.Index matches its list position.
        /// </summary>
        private readonly List<Annotation> _annotations = new List<Annotation>();
        private readonly string _filename;
        private readonly Logger _log = LogManager.GetCurrentClassLogger();
        private ReaderViewModel _viewModelDoc;
        private SQLiteConnectionWithLock _sqliteConnectionAnnotationsWithLock;
        private SQLiteAsyncConnection _sqliteConnectionAnnotations;
        /// <summary>
        /// True for the whole of a sync run; a sync requested while it is true is dropped, not
        /// queued.
        /// </summary>
        private bool _isSynching;
        /// <summary>
        /// False until the first BeforeRenderImage after Load; that first render highlights
        /// everything, and later ones only draw pending PDF annotations.
        /// </summary>
        private bool _wereAnnotationsRefreshed;
        private LanvovexBook _lanvovexBook;
        private bool _isPdf;
        /// <summary>
        /// Set by the server-to-local passes of a sync and reset in its finally block; when set,
        /// AnnotationsUpdate fires at the end of the run.
        /// </summary>
        private bool _notesChangedDuringSync;
        /// <summary>
        /// Sort order shared by GetAnnotations and FixAllAnnotationsIndexes; GetAnnotations
        /// replaces it with the order it is asked for.
        /// </summary>
        private AnnotationOrder _order = AnnotationOrder.ByLocation;

        /// <summary>
        /// Raised after a sync that changed local notes from server data, so views can read
        /// GetAnnotations again.
        /// </summary>
        public event EventHandler AnnotationsUpdate;

        public AnnotationFile(string filename)
        {
            // The folder part of the path is dropped; only the file name plus the fixed extension
            // forms the database name under AnnotationsPath.
            string localFilename = System.IO.Path.GetFileName(filename);
            _filename = System.IO.Path.Combine(AppSettings.AnnotationsPath, $"{localFilename}{AnnotationExtension}");
        }

        public AnnotationFile(Uri uri)
        {
            // LocalPath turns the URI into a file-system path, so this gives the same database
            // name as the string constructor.
            string localFilename = System.IO.Path.GetFileName(uri.LocalPath);
            _filename = System.IO.Path.Combine(AppSettings.AnnotationsPath, $"{localFilename}{AnnotationExtension}");
        }

        /// <summary>
        /// True when at least one annotation is not a bookmark; bookmarks alone do not count.
        /// </summary>
        public bool AreThereExportableNotes => _annotations.Count(a => a.Type != AnnotationType.Bookmark) > 0;

        /// <summary>
        ///     Loads an AnnotationFile.
        /// </summary>
        /// <param name="viewModelDoc">The XamlReader ViewModel corresponding to a book.</param>
        public async Task Load(ReaderViewModel viewModelDoc)
        {
            // Reset so the first render after this load redraws every highlight through
            // RefreshAnnotations.
            _wereAnnotationsRefreshed = false;
            this._viewModelDoc = viewModelDoc;
            // Rendering and unloading of the document drive highlighting and unsubscription;
            // PropertyChanged lets a sync start when connectivity returns.
            this._viewModelDoc.Document.BeforeRenderImage += OnDocumentBeforeRenderImage;
            this._viewModelDoc.Document.Unloading += OnDocumentUnloading;
            this._viewModelDoc.PropertyChanged += OnReaderViewModelPropertyChanged;
            // Cleared before reading the database so a second Load on the same instance does not
            // duplicate annotations.
            _annotations.Clear();

            _lanvovexBook = _viewModelDoc.LanvovexBook;
            _isPdf = _viewModelDoc.IsPdf;

            // The database must be open before LoadAnnotations queries it; the connection is
            // created only on the first Load.
            await InitializeAnnotationsDatabase();
            await LoadAnnotations();

            // Not awaited: SyncAnnotations is async void, so Load returns once local notes are in
            // memory while the server exchange continues.
            SyncAnnotations();
        }

        private void OnReaderViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only this property matters; a sync starts when it turns true, and nothing happens
            // when it turns false.
            if (e.PropertyName == nameof(ReaderViewModel.IsInternetAvailable))
            {
                if (_viewModelDoc.IsInternetAvailable)
                {
                    SyncAnnotations();
                }
            }
        }

        private void OnDocumentBeforeRenderImage(object sender, EventArgs e)
        {
            // After the first render every annotation already has a highlight, so only
            // server-created PDF annotations that are still undrawn are tried again.
            if (_wereAnnotationsRefreshed == true)
            {
                // We are here only when previous damn broken PDF "generated" pages
                MakeSurePdfAnnotationsAreDrew();
                return;
            }
            // Set after the refresh so later renders take the lighter path above.
            RefreshAnnotations();
            _wereAnnotationsRefreshed = true;
        }

        private void OnDocumentUnloading(object sender, EventArgs e)
        {
            this._viewModelDoc.Document.BeforeRenderImage -= OnDocumentBeforeRenderImage;
            this._viewModelDoc.PropertyChanged -= OnReaderViewModelPropertyChanged;
        }

        public Annotation[] GetAnnotations(AnnotationType? type, AnnotationOrder order)
        {
            _log.Debug("AnnotationFile.GetAnnotations(type={0}, order={1}, viewModelDoc)",
                type.HasValue ?
                type.ToString() :
                "all/null",
                order);
            // The order is stored, not just used, so re-sorts after later adds and removals keep
            // the order last asked for.
            _order = order;
            var comparer = GetComparer(_viewModelDoc);
            // Sorts the shared list in place; the returned arrays are copies, so callers cannot
            // change the list through them.
            _annotations.Sort(comparer);

            // A null type returns every annotation; otherwise only those of that type, in the
            // sorted order.
            if (type != null)
                return _annotations.Where(a => a.Type == type).ToArray();

            return _annotations.ToArray();
        }

        private IComparer<Annotation> GetComparer(ReaderViewModel viewModelDoc)
        {
            IComparer<Annotation> comparer = null;
            // Example: for a PDF where one loaded annotation has PDFServerData, the PDF location
            // comparer replaces the plain location comparer for the whole list.
            switch (this._order)
            {
                case AnnotationOrder.ByLocation:
                    comparer = new AnnotationLocationComparer(this._viewModelDoc);
                    if (_isPdf)
                    {
                        bool hasPdfServerData = false;

                        // The PDF comparer is chosen as soon as any one annotation has server PDF
                        // data.
                        foreach (var annotation in _annotations)
                        {
                            if (annotation.PDFServerData != null)
                            {
                                hasPdfServerData = true;
                            }
                        }

                        if (hasPdfServerData)
                        {
                            comparer = new AnnotationPDFLocationComparer(this._viewModelDoc);
                        }
                    }
                    break;

                case AnnotationOrder.ByDate:
                    comparer = new AnnotationDateComparer();
                    break;

                // An unknown order asserts in debug builds and returns null; List.Sort then falls
                // back to the default comparer.
                default:
                    Debug.Assert(false);
                    break;
            }

            return comparer;
        }

        public async Task AddAnnotation(Annotation annotation)
        {
            // The row is written first, with a fresh Guid as LocalId, server id 0 and
            // MarkForCreate, so a sync can create it on the server and store the returned id.
            string startPos = annotation.Start;
            string endPos = annotation.End;
            string excerpt = annotation.Excerpt;

            // A missing annotation date falls back to the current UTC time, which the database
            // stores as ticks.
            LanvovexNote lanvovexNote = await this.InsertAnnotationToDatabase(
                                                highlightColorWithoutAlpha: annotation.HighlightColor,
                                                pdfStartPos: annotation.SurfaceInfo,
                                                startPos: startPos,
                                                endPos: endPos,
                                                excerpt: excerpt,
                                                note: annotation.Content,
                                                syncStatus: SyncStatus.MarkForCreate,
                                                serverId: 0,
                                                localId: Guid.NewGuid().ToString(),
                                                date: (annotation.Date != null) ? annotation.Date.GetValueOrDefault() : DateTime.UtcNow,
                                                page: annotation.Page).ConfigureAwait(true);

            // The in-memory copy reuses the row's LocalId so later update, delete and sync steps
            // can find it; surface info is passed only for PDF bookmarks, which have no end
            // position.
            this.AddAnnotation(lanvovexNote.LocalId, annotation.HighlightColor, startPos, endPos, excerpt, annotation.Content, (annotation.Date != null) ? annotation.Date.GetValueOrDefault() : DateTime.UtcNow, annotation.Page, _isPdf && string.IsNullOrEmpty(endPos) ? annotation.SurfaceInfo : string.Empty);
            // Started without awaiting, so AddAnnotation completes before any upload does.
            this.SyncAnnotations();
        }

        public async Task UpdateAnnotation(Annotation annotation)
        {
            // FirstAsync throws when no row has this LocalId, before anything is changed.
            LanvovexNote localNote = await _sqliteConnectionAnnotations.Table<LanvovexNote>().Where(note => note.LocalId == annotation.LanvovexId).FirstAsync();
            // The edit time replaces the annotation's date and is stored as ticks, the format
            // LoadAnnotations parses.
            annotation.Date = DateTime.UtcNow;

            localNote.noteText = annotation.Content;
            localNote.colour = annotation.HighlightColor;
            localNote.time = annotation.Date != null ? annotation.Date.GetValueOrDefault().Ticks.ToString() : null;
            // A note never uploaded keeps MarkForCreate, so the next sync creates it with the new
            // content instead of updating a server note that does not exist yet.
            if (localNote.SyncStatus != SyncStatus.MarkForCreate)
            {
                localNote.SyncStatus = SyncStatus.MarkForUpdate;
            }

            await _sqliteConnectionAnnotations.UpdateAsync(localNote);
            SyncAnnotations();
        }

        public async Task DeleteAnnotation(Annotation annotationToDelete)
        {
            // Matched by reference, so only this exact instance from the list is found.
            var annotationIndex = _annotations.FindIndex(annotation => (annotation == annotationToDelete));
            if (annotationIndex >= 0)
            {
                // Removal from memory and from the document happens before the database write, so
                // the highlight disappears at once.
                RemoveAnnotation(annotationIndex);

                LanvovexNote localNote = await _sqliteConnectionAnnotations.Table<LanvovexNote>().Where(note => note.LocalId == annotationToDelete.LanvovexId).FirstAsync();
                // The row is kept and marked rather than deleted so the sync can delete it on the
                // server; LoadAnnotations skips such rows meanwhile.
                localNote.SyncStatus = SyncStatus.MarkForDelete;

                await _sqliteConnectionAnnotations.UpdateAsync(localNote);
                SyncAnnotations();
            }
            else
            {
                _log.Error("Annotation not found while deleting.");
            }
        }

        /// <summary>
        ///     When a changefromview happens and the Reader is again visible, we need to
        ///     "refresh" all the annotations, i.e. highlight them again.
        /// </summary>
        public void RefreshAnnotations()
        {
            // Re-creates every highlight; annotations without a distinct end position go through
            // the PDF path, which draws only what lies on the current page.
            foreach (var annotation in _annotations)
                HighlightAnnotation(annotation);
        }

        public void MakeSurePdfAnnotationsAreDrew()
        {
            foreach (var annotation in _annotations)
            {
                // IsDrew is set once a server-created PDF annotation is drawn, so this method
                // retries only those not drawn yet.
                if (annotation.PDFServerData != null && !annotation.PDFServerData.IsDrew)
                    HighlightPdfAnnotationsCreatedFromWeb(annotation);
            }
        }

        private async Task LoadAnnotations()
        {
            // Rows marked for deletion stay in the table until the server confirms, but are not
            // shown.
            List<LanvovexNote> allNotes = await _sqliteConnectionAnnotations.Table<LanvovexNote>().Where(note => note.SyncStatus != SyncStatus.MarkForDelete).ToListAsync();
            foreach (LanvovexNote lanvovexNote in allNotes)
            {
                // false because local rows keep times as ticks, whereas server notes carry Unix
                // seconds.
                this.InsertAnnotationFromLanvovexNote(lanvovexNote, false);
            }
        }

        /// <summary>
        /// Nothing to flush: every change is written to SQLite as it is made.
        /// </summary>
        protected override void SaveFile() { }

        protected override void DeleteFile()
        {
            // Closed first so the database file is released before it is deleted; the null check
            // covers a file that was never loaded.
            _sqliteConnectionAnnotationsWithLock?.Close();

            try
            {
                // Failures are logged, not rethrown.
                System.IO.File.Delete(_filename);
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Exception while trying to delete the Annotation file.");
            }
        }

        private async Task InitializeAnnotationsDatabase()
        {
            // The connection is made once per instance; later Loads reuse it.
            if (_sqliteConnectionAnnotationsWithLock == null)
            {
                _sqliteConnectionAnnotationsWithLock =
                    new SQLiteConnectionWithLock(
                        new SQLitePlatformWin32(),
                        new SQLiteConnectionString(_filename, false));

                // The factory hands out the same locked connection on every call, so all database
                // calls here share one connection.
                _sqliteConnectionAnnotations =
                    new SQLiteAsyncConnection(() => _sqliteConnectionAnnotationsWithLock);

                // Creates the LanvovexNote table when the file is new.
                await _sqliteConnectionAnnotations.CreateTableAsync<LanvovexNote>();
            }
        }

        private Annotation InsertAnnotationFromLanvovexNote(LanvovexNote lanvovexNote, bool hasToConvertDate)
        {
            var colorFromServer = lanvovexNote.colour;

            // PDF notes keep positions in the Adobe columns, EPUB notes in the CFI columns.
            var startPos = lanvovexNote.IsPdf ? lanvovexNote.startPosAdobe : lanvovexNote.startPosCfi;
            var endPos = lanvovexNote.IsPdf ? lanvovexNote.endPosAdobe : lanvovexNote.endPosCfi;
            var surfaceInfo = string.Empty;
            // A PDF note with no Adobe end is a bookmark; its location sits in the plain startPos
            // column, the one InsertAnnotationToDatabase fills from pdfStartPos.
            if (lanvovexNote.IsPdf && string.IsNullOrEmpty(lanvovexNote.endPosAdobe)) // For bookmarks
            {
                surfaceInfo = lanvovexNote.startPos;
            }

            // Example: a server time of "86400" with conversion becomes one day after the Unix
            // epoch, while a local time is a tick count passed straight to DateTime; long.Parse
            // throws on a null or non-numeric time.
            DateTime dateParsed = hasToConvertDate ? FromUnixTime(long.Parse(lanvovexNote.time)) : new DateTime(long.Parse(lanvovexNote.time));
            return this.AddAnnotation(lanvovexNote.LocalId, colorFromServer, startPos, endPos, lanvovexNote.excerpt, lanvovexNote.noteText, dateParsed, lanvovexNote.page, surfaceInfo);
        }

        private DateTime FromUnixTime(long unixTime)
        {
            // UTC kind, so server times are read as UTC.
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return epoch.AddSeconds(unixTime);
        }

        private Annotation AddAnnotation(string lanvovexId, string colorFromServer, string startPos, string endPos, string excerpt, string note, DateTime date, string page, string surfaceInfo = "")
        {
            // An empty endPos marks a bookmark, so it gets the Default highlight type instead of
            // Annotation.
            Range range = new Range(
                _viewModelDoc.Document.GetLocationFromBookmark(startPos),
                _viewModelDoc.Document.GetLocationFromBookmark(endPos)) { HighlightType = string.IsNullOrEmpty(endPos) ? HighlightType.Default : HighlightType.Annotation };

            Annotation annotation = new Annotation(lanvovexId, colorFromServer, startPos, endPos, range, excerpt, note, page, date) { SurfaceInfo = surfaceInfo };

            _annotations.Add(annotation);
            // Re-sorting after each insert keeps the list in order and rewrites every Range.Index.
            FixAllAnnotationsIndexes();
            return annotation;
        }

        private async Task<LanvovexNote> InsertAnnotationToDatabase(string highlightColorWithoutAlpha, string pdfStartPos, string startPos, string endPos, string excerpt, string note, SyncStatus syncStatus, int serverId, string localId, DateTime date, string page)
        {
            // time is the tick count of date, the format LoadAnnotations reads back without
            // conversion.
            var localNote = new LanvovexNote
            {
                id = serverId,
                LocalId = localId,
                SyncStatus = syncStatus,
                bookType = _isPdf ? "pdf" : "epub",
                time = date.Ticks.ToString(),
                colour = highlightColorWithoutAlpha,
                noteText = note,
                excerpt = excerpt,
                publicFlag = true,
                noteType = "note",
                page = page
            };

            // noteType comes from the text: empty gives "highlight", the text "bookmark" in any
            // letter case gives "bookmark" with no excerpt, and anything else stays "note".
            if (string.IsNullOrEmpty(note))
            {
                localNote.noteType = "highlight";
            }
            else if (note.ToLower() == "bookmark")
            {
                localNote.noteType = "bookmark";
                localNote.excerpt = null;
            }

            // For PDFs the surface info goes to startPos and the positions to the Adobe columns;
            // an EPUB bookmark stores its start as both CFI ends.
            if (_isPdf)
            {
                localNote.startPos = pdfStartPos;
                localNote.startPosAdobe = startPos;
                localNote.endPosAdobe = endPos;
            }
            else if (localNote.noteType == "bookmark")
            {
                localNote.startPosCfi = startPos;
                localNote.endPosCfi = startPos;
            }
            else
            {
                // epub
                localNote.startPosCfi = startPos;
                localNote.endPosCfi = endPos;
            }
            // The inserted object is returned so the caller can read its LocalId.
            await this._sqliteConnectionAnnotations.InsertAsync(localNote);
            return localNote;
        }

        private void FixAllAnnotationsIndexes()
        {
            // Uses the current _order, so indexes follow whatever order GetAnnotations last set.
            _annotations.Sort(GetComparer(_viewModelDoc));
            for (int i = 0; i < _annotations.Count; i++)
            {
                if (_annotations[i].CurrentRange != null)
                {
                    // Annotations without a range get no index.
                    _annotations[i].CurrentRange.Index = i;
                }
            }
        }

        private async void SyncAnnotations()
        {
            // The flag is checked and set before the first await, so a second call during a run
            // returns at once; nothing runs while offline.
            if (!_isSynching && _viewModelDoc.IsInternetAvailable == true)
            {
                _isSynching = true;
                try
                {
                    if (_lanvovexBook != null)
                    {
                        // The server's list for this book; null means no reconciliation happens
                        // this time.
                        List<LanvovexNote> serverNotes = DeviceApi.GetNotes(_lanvovexBook);

                        if (serverNotes != null)
                        {
                            // One snapshot of all local rows, including those marked for deletion,
                            // feeds the next five passes.
                            var localNotes = await this._sqliteConnectionAnnotations.Table<LanvovexNote>().ToListAsync().ConfigureAwait(true);

                            // Order matters: server additions and edits come in first, then synced
                            // rows missing on the server are dropped, and then local deletions and
                            // creations are pushed.
                            await InsertNewNotesFromServer(serverNotes: serverNotes, localNotes: localNotes);
                            await UpdateNotesFromServer(serverNotes: serverNotes, localNotes: localNotes);
                            await DeleteOldNotesFromLocal(serverNotes: serverNotes, localNotes: localNotes);
                            await DeleteNotesInServer(localNotes: localNotes);
                            await InsertNewNotesInServer(localNotes: localNotes);

                            // Read again so the update pass sees rows as they stand after the
                            // earlier passes, including rows just inserted from the server.
                            localNotes = await this._sqliteConnectionAnnotations.Table<LanvovexNote>().ToListAsync().ConfigureAwait(true);
                            await UpdateNotesInServer(localNotes: localNotes);

                            // Only server-to-local changes set this flag; pushing local changes
                            // does not raise the event.
                            if (_notesChangedDuringSync == true)
                            {
                                AnnotationsUpdate?.Invoke(this, EventArgs.Empty);
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Do nothing
                }
                catch (Exception ex)
                {
                    // Any other failure ends this run after logging; rows keep their marks and are
                    // retried on the next sync.
                    this._log.Error(ex, "SyncAnnotations");
                }
                finally
                {
                    // Reset in finally so a failed run does not block later syncs.
                    _notesChangedDuringSync = false;
                    this._isSynching = false;
                }
            }
        }

        private async Task InsertNewNotesFromServer(List<LanvovexNote> serverNotes, List<LanvovexNote> localNotes)
        {
            if (serverNotes != null)
            {
                foreach (var serverNote in serverNotes)
                {
                    // A server note is new when no local row has its server id; it gets a fresh
                    // LocalId before anything is stored.
                    if (!localNotes.Any(note => (note.id == serverNote.id)))
                    {
                        _notesChangedDuringSync = true;
                        serverNote.LocalId = Guid.NewGuid().ToString();

                        // true converts the server's Unix-second time; the resulting date is then
                        // written locally as ticks.
                        Annotation annotation = InsertAnnotationFromLanvovexNote(serverNote, true);
                        // Stored as Synced with the server id, so later syncs match it by id and
                        // do not upload it again.
                        await this.InsertAnnotationToDatabase(
                                highlightColorWithoutAlpha: serverNote.colour,
                                pdfStartPos: serverNote.startPos,
                                startPos: annotation.Start,
                                endPos: annotation.End,
                                excerpt: annotation.Excerpt,
                                note: annotation.Content,
                                syncStatus: SyncStatus.Synced,
                                serverId: serverNote.id, localId: serverNote.LocalId, date: (annotation.Date != null) ? annotation.Date.GetValueOrDefault() : DateTime.UtcNow,
                                page: annotation.Page).ConfigureAwait(true);

                        // Highlighted at once because the document may already be rendered.
                        HighlightAnnotation(annotation);
                    }
                }
            }
        }

        private async Task UpdateNotesFromServer(List<LanvovexNote> serverNotes, List<LanvovexNote> localNotes)
        {
            if (serverNotes != null)
            {
                foreach (var serverNote in serverNotes)
                {
                    // Matching is by server id; rows with pending local edits or deletions are
                    // skipped so they are not overwritten before being pushed.
                    var localNote = localNotes.FirstOrDefault(note => note.id == serverNote.id);
                    if ((localNote != null) &&
                        (localNote.SyncStatus != SyncStatus.MarkForUpdate) &&
                        (localNote.SyncStatus != SyncStatus.MarkForDelete))
                    {
                        // Only colour and text are compared; positions are not taken from the
                        // server here.
                        var colourNeedsSync = localNote.colour != serverNote.colour;
                        var contentNeedsSync = localNote.noteText != serverNote.noteText;
                        if (colourNeedsSync || contentNeedsSync)
                        {
                            _notesChangedDuringSync = true;
                            localNote.colour = serverNote.colour;
                            localNote.noteText = serverNote.noteText;

                            // First throws when no in-memory annotation has this LocalId;
                            // SyncAnnotations then logs the error and the run stops.
                            Annotation annotationToModify = _annotations.First(annotation => annotation.LanvovexId == localNote.LocalId);
                            annotationToModify.HighlightColor = localNote.colour;
                            annotationToModify.Content = localNote.noteText;
                            // A text-only change keeps the existing highlight.
                            if (colourNeedsSync == true)
                            {
                                this.UpdateHighlightAnnotation(annotationToModify);
                            }

                            await _sqliteConnectionAnnotations.UpdateAsync(localNote);
                        }
                    }
                }
            }
        }

        private void UpdateHighlightAnnotation(Annotation annotationToModify)
        {
            // Bookmarks and zero-length ranges have no highlight to redraw.
            if (!string.IsNullOrEmpty(annotationToModify.End) && annotationToModify.Start != annotationToModify.End) // not a bookmark
            {
                // The old highlight is removed before the new colour is drawn.
                _viewModelDoc.Document.RemoveHighlight(annotationToModify.CurrentRange);
                _viewModelDoc.Document.HighlightRange(annotationToModify.CurrentRange, HighlightColorUtility.Add30PercentAlphaBlendingInColor(annotationToModify.HighlightColor));
            }
        }

        private async Task DeleteOldNotesFromLocal(List<LanvovexNote> serverNotes, List<LanvovexNote> localNotes)
        {
            // Only Synced rows can be dropped: a MarkForCreate row has not reached the server yet,
            // and the other marks are handled by later passes.
            var deleteOldNotesFromLocal =
                    from localNote in localNotes
                    where (localNote.SyncStatus == SyncStatus.Synced)
                    where !serverNotes.Any(serverNote => localNote.id == serverNote.id)
                    select localNote;

            foreach (var note in deleteOldNotesFromLocal)
            {
                _notesChangedDuringSync = true;

                // Deleted from the table, and also from memory and the document when present
                // there.
                await _sqliteConnectionAnnotations.DeleteAsync(note);

                var noteIndex = _annotations.FindIndex(annotation => annotation.LanvovexId == note.LocalId);
                if (noteIndex >= 0)
                {
                    RemoveAnnotation(noteIndex);
                }
            }
        }

        private async Task DeleteNotesInServer(IEnumerable<LanvovexNote> localNotes)
        {
            // ToList starts all requests together; WhenAll waits for every one.
            await Task.WhenAll(
                (from note in localNotes
                 where note.SyncStatus == SyncStatus.MarkForDelete
                 select note).Select(DeleteNoteInServer).ToList());
        }

        private async Task DeleteNoteInServer(LanvovexNote localNote)
        {
            // A row is removed only when the server confirms; otherwise it stays MarkForDelete for
            // the next sync.
            if (DeviceApi.DeleteNote(_lanvovexBook, localNote) == true)
                await this._sqliteConnectionAnnotations.DeleteAsync(localNote);
        }

        private async Task InsertNewNotesInServer(IEnumerable<LanvovexNote> localNotes)
        {
            await Task.WhenAll(
                (from note in localNotes
                 where note.SyncStatus == SyncStatus.MarkForCreate
                 select note).Select(InsertNewNoteInServer).ToList());
        }

        private async Task InsertNewNoteInServer(LanvovexNote localNote)
        {
            // The row is tagged with the book's server id before upload.
            localNote.book = this._lanvovexBook.id;

            var idServer = DeviceApi.CreateNote(this._lanvovexBook, localNote);
            // An empty id leaves the row MarkForCreate for a later retry; a non-numeric id makes
            // int.Parse throw.
            if (!string.IsNullOrEmpty(idServer))
            {
                localNote.id = int.Parse(idServer);
                localNote.SyncStatus = SyncStatus.Synced;
                await this._sqliteConnectionAnnotations.UpdateAsync(localNote);
            }
        }

        private async Task UpdateNotesInServer(List<LanvovexNote> localNotes)
        {
            // Pending updates are sent at the same time, like deletions and creations.
            await Task.WhenAll(
                (from note in localNotes
                 where note.SyncStatus == SyncStatus.MarkForUpdate
                 select note).Select(UpdateNoteInServer).ToList());
        }

        private async Task UpdateNoteInServer(LanvovexNote localNote)
        {
            localNote.book = this._lanvovexBook.id;
            // Only on success does the row become Synced; a failed update keeps MarkForUpdate for
            // the next run.
            if (DeviceApi.UpdateNote(_lanvovexBook, localNote) == true)
            {
                localNote.SyncStatus = SyncStatus.Synced;
                await this._sqliteConnectionAnnotations.UpdateAsync(localNote);
            }
        }

        private void HighlightAnnotation(Annotation annotation)
        {
            // Text annotations with distinct start and end are drawn from their bookmark
            // positions; everything else falls through to the PDF path below.
            if (!string.IsNullOrEmpty(annotation.End) && annotation.Start != annotation.End) // not a bookmark
            {
                _log.Debug("   {0,-10}: {1} index:{2} start:{3} end:{4} excerptlength:{5} content:{6}", annotation.Type, (annotation.Date?.ToString()) ?? "???", annotation.LanvovexId, annotation.Start, annotation.End, annotation.Excerpt?.Length.ToString() ?? "nil", annotation.Content == null ? "---" : "" + (annotation.Content.Length > 10 ? annotation.Content.Substring(0, 8) + " ... " : annotation.Content) + " [" + annotation.Content.Length + "]");
                Range range = new Range(
                    _viewModelDoc.Document.GetLocationFromBookmark(annotation.Start),
                    _viewModelDoc.Document.GetLocationFromBookmark(annotation.End))
                    {
                        HighlightType = HighlightType.Annotation,
                        Index = _annotations.IndexOf(annotation)
                    };

                // The range is kept so the highlight can be removed or recoloured later.
                annotation.CurrentRange = range;
                // The stored colour has no alpha; a blended alpha is added before drawing.
                _viewModelDoc.Document.HighlightRange(range, HighlightColorUtility.Add30PercentAlphaBlendingInColor(annotation.HighlightColor));
                return;
            }

            this.HighlightPdfAnnotationsCreatedFromWeb(annotation);
        }

        private void HighlightPdfAnnotationsCreatedFromWeb(Annotation annotation)
        {
            // Drawn only once the document has a rendered width, for annotations with server PDF
            // data that are not page bookmarks, and only when their page is the current one.
            if ((_viewModelDoc.Document.RenderedSize.Width > 0) &&
                (annotation.PDFServerData != null) &&
                (!annotation.PDFServerData.IsPageBookmark) &&
                (_viewModelDoc.Document.PageManager.CurrentPage == annotation.PDFServerData.Page))
            {
                Size pageSize = _viewModelDoc.Document.GetCurrentNaturalSize();
                // Width follows the natural aspect ratio at the rendered height; for example,
                // height 1000 with a natural size of 600 by 800 gives 750.
                int pageWidth = (int)((_viewModelDoc.Document.RenderedSize.Height * pageSize.Width) / pageSize.Height);
                // Height is the width times a fixed factor, truncated: 750 becomes 1061.
                int pageHeight = (int)(pageWidth * 1.4157f);

                // Transform to "visible PDF coordinates"
                double firstX = (annotation.PDFServerData.FirstSelectionHitPoint.X * pageWidth) / annotation.PDFServerData.Width;
                // Each hit point is scaled from the server's page of PDFServerData.Width by
                // Height; with Width 1500 and pageWidth 750, an X of 300 above became 150, and Y
                // uses Height and pageHeight the same way.
                double firstY = (annotation.PDFServerData.FirstSelectionHitPoint.Y * pageHeight) / annotation.PDFServerData.Height;
                double lastX = (annotation.PDFServerData.LastSelectionHitPoint.X * pageWidth) / annotation.PDFServerData.Width;
                double lastY = (annotation.PDFServerData.LastSelectionHitPoint.Y * pageHeight) / annotation.PDFServerData.Height;

                // Find the "locations" on the visible PDF
                Location firstLocation = _viewModelDoc.Document.HitTest(firstX, firstY);
                Location lastLocation = _viewModelDoc.Document.HitTest(lastX, lastY);

                // Index is the annotation's current list position, matching what
                // FixAllAnnotationsIndexes assigns.
                Range range = new Range(firstLocation, lastLocation)
                {
                    HighlightType = HighlightType.Annotation,
                    Index = _annotations.IndexOf(annotation)
                };

                annotation.CurrentRange = range;
                _viewModelDoc.Document.HighlightRange(range, HighlightColorUtility.Add30PercentAlphaBlendingInColor(annotation.HighlightColor));

                // Marked as drawn so MakeSurePdfAnnotationsAreDrew skips it on later renders.
                annotation.PDFServerData.IsDrew = true;
            }
        }

        private void RemoveAnnotation(int annotationIndex)
        {
            var annotation = _annotations[annotationIndex];
            // Removed from the list before reindexing so the remaining Range.Index values close
            // the gap.
            _annotations.RemoveAt(annotationIndex);

            // Bookmarks and annotations without a range or end have no document highlight to
            // remove.
            if (annotation.Type != AnnotationType.Bookmark)
            {
                if (annotation.CurrentRange != null && !string.IsNullOrEmpty(annotation.End))
                {
                    _viewModelDoc.Document.RemoveHighlight(annotation.CurrentRange);
                }
            }

            // Disposed here, so the instance must not be used after removal.
            annotation.Dispose();
            // Reindexes the rest; for example, removing index 1 of 3 moves the old index 2 to 1.
            FixAllAnnotationsIndexes();
        }
    }
}
