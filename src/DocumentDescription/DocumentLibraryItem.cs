/*
 * Represents one document in the library as a set of child files: a content record, a cover and an
 * annotation file, kept in m_files in that order. Existing items are opened by filename. New
 * imports try to link the document to a cloud book, either from the fulfiller's pending book or by
 * matching the first license's resource id, before they build the content record and pick a cover
 * source. Save and delete run over every child file in list order. Display properties read from
 * the content record, with the linked book supplying the ISBN and description.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using TormeRa.Infractructure;
using TormeRa.Interop;
using TormeRa.Lanvovex;
using TormeRa.Pages;
using TormeRa.Settings;
using TormeRa.ViewModels;
using System;
using System.Text;
using NLog;

namespace TormeRa.DocumentDescription
{
    public class DocumentLibraryItem : LibraryItem
    {
        /// <summary>
        /// Save and delete walk this list in insertion order: content record, cover, then
        /// annotation file.
        /// </summary>
        private readonly List<DocumentFile> m_files = new List<DocumentFile>();

        private readonly ContentRecord m_contentRecord;
        private readonly DocumentCover m_cover;
        private readonly AnnotationFile m_annotationFile;
        Logger log = LogManager.GetCurrentClassLogger();

        private string m_resourceId;

        public override string Name
        {
            get
            {
                if (!string.IsNullOrEmpty(m_contentRecord.Title))
                {
                    return m_contentRecord.Title;
                }

                // With no title, "C:\books\Novel.epub" as the original filename shows as "Novel".
                return Path.GetFileNameWithoutExtension(OriginalFilename);
            }
        }

        public override string Author
        {
            get { return ContentRecord.Metadata.Author; }
        }

        public override string Publisher
        {
            get { return ContentRecord.Metadata.Publisher; }
        }

        public override string Isbn
        {
            // Without a linked cloud book these return empty strings rather than null.
            get { return LanvovexBook == null ? string.Empty : LanvovexBook.isbn; }
        }

        public override string Description
        {
            get { return LanvovexBook == null ? string.Empty : LanvovexBook.description; }
        }

        public override DateTime AddDate
        {
            get { return ContentRecord.AddDate; }
        }

        public override ImageSource CoverImage
        {
            get { return m_cover.CoverImage; }
        }

        public Uri Uri
        {
            get { return m_contentRecord.Uri; }
        }

        public string Filename
        {
            get { return m_contentRecord.Uri.LocalPath; }
        }

        public ContentRecord ContentRecord
        {
            get { return m_contentRecord; }
        }

        public AnnotationFile AnnotationFile
        {
            get { return m_annotationFile; }
        }

        public DocumentPassword Password
        {
            get { return m_contentRecord.PrivateData.Password; }
        }

        public override DateTime? LoanExpirationDate
        {
            get { return m_contentRecord.PrivateData.LoanExpirationDate; }
        }

        public override string OriginalFilename
        {
            get { return ContentRecord.PrivateData.OriginalFilename; }
        }

        public override DateTime? OriginalTimestamp
        {
            get { return ContentRecord.PrivateData.OriginalTimestamp; }
        }

        public string ResourceId
        {
            get
            {
                // The first non-null result is cached and not recomputed, even if LanvovexBook
                // changes later; while both sources are missing it stays null and the lookup
                // repeats on each read.
                if (m_resourceId == null)
                {
                    if (LanvovexBook != null)
                        m_resourceId = LanvovexBook.resourceid;
                    else if (ContentRecord != null && ContentRecord.Metadata != null)
                        m_resourceId = ContentRecord.Metadata.Identifier;
                }
                return m_resourceId;
            }
        }

        public LanvovexBook LanvovexBook { get; set; }


        /// <summary>
        /// Open an existing DocumentLibraryItem
        /// </summary>
        /// <param name="filename"></param>
        public DocumentLibraryItem(string filename) : base(filename)
        {
            log.Debug("DocumentLibraryItem ctor - filename:" + filename);
            if (string.IsNullOrEmpty(filename))
            {
                log.Error("Must give a valid document filename to the constructor of DocumentLibraryItem.");
                // Null or empty input is rejected before any child file object is created.
                throw new ArgumentException("Must give a valid document filename to the constructor of DocumentLibraryItem.");
            }
            m_contentRecord = new ContentRecord(filename);
            m_files.Add(m_contentRecord);

            // A zero id is passed, so no cloud cover id is involved when opening an existing item.
            m_cover = TypeCharacteristics.CreateDocumentCover(filename, 0);
            m_files.Add(m_cover);

            m_annotationFile = new AnnotationFile(filename);
            m_files.Add(m_annotationFile);

        }

        /// <summary>
        ///  Import of a new document
        /// </summary>
        /// <param name="document"></param>
        /// <param name="uri"></param>
        /// <param name="fileInfo"></param>
        /// <param name="characteristics"></param>
        /// <param name="password"></param>
        public DocumentLibraryItem(IntPtr document, Uri uri, FileInfo fileInfo, DocumentTypeCharacteristics characteristics, DocumentPassword password) : base(characteristics)
        {
            log.Debug("DocumentLibraryItem ctor - uri:{0} file:{1}", uri, fileInfo.FullName);
            string id = null;
            // A book waiting from fulfillment takes priority and is cleared after use, so only one
            // import consumes it.
            if (App.Instance.Fulfiller.CurrentFulfillmentLanvovexBook != null)
            {
                log.Debug("Injecting waiting CurrentFulfillmentLanvovexId into DocumentLibraryItem ContentRecord");
                LanvovexBook = App.Instance.Fulfiller.CurrentFulfillmentLanvovexBook;
                id = LanvovexBook.resourceid;
                App.Instance.Fulfiller.CurrentFulfillmentLanvovexBook = null;
            }
            else
            {
                // This is hacky, but we have filenames and not document identifiers - who knows what
                // could happen if something fails (eg, all bets off if there's a non-Lanvovex doc in library)
                var lvm = ((ViewModelLocator) App.Instance.FindResource("viewModelLocator")).LibraryViewModel;
                try
                {
                    // The license cache is refreshed before reading license 0; only that first
                    // license is checked against the library's cloud metadata.
                    NativeCommandExecutor.Instance.UpdateLicenseCache(document);
                    var nativeLicense = NativeCommandExecutor.Instance.GetLicenseAtIndex(document, 0);
                    if (nativeLicense != System.IntPtr.Zero)
                    {
                        // Two extra characters beyond the reported size leave room for the native
                        // terminator, matching the buffer sizing in DocumentMetadata.GetMetadata.
                        var capacity = NativeCommandExecutor.Instance.GetLicenseResourceIdSize(nativeLicense) + 2;
                        var builder = new StringBuilder(capacity);
                        NativeCommandExecutor.Instance.GetLicenseResourceId(nativeLicense, builder, builder.Capacity);

                        var uuid = builder.ToString();
                        var book = lvm.FindLanvovexMetadataByResourceId(uuid);
                        if (book != null)
                        {
                            log.Debug("Matched UUID {0} - lanvovex book is {1} - {2} - '{3}'", uuid, book.id, book.isbn, book.title);
                            LanvovexBook = book;
                            id = book.resourceid;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in the lookup is logged and swallowed; id stays null and the
                    // import continues unlinked.
                    log.Error(ex, "Blew up trying to find resourceID and match for Lanvovex cloud item info");
                }

            }

            // this is just the ContentRecord
            m_contentRecord = new ContentRecord(document, uri, fileInfo, password, id);
            m_files.Add(m_contentRecord);

            // Only EPUB documents linked to a book with a nonzero id use the cloud cached cover;
            // every other import passes the open document so a cover can be produced from it.
            if (LanvovexBook != null && LanvovexBook.id != 0 && TypeCharacteristics is EPubCharacteristics)
            {
                // remember the original uri is just the filename (not filename.png)
                var coverFile = Path.Combine(AppSettings.CoversPath, Path.GetFileName(uri.LocalPath));
                m_cover = TypeCharacteristics.CreateDocumentCover(coverFile, LanvovexBook.id);
            }
            else
            {
                m_cover = TypeCharacteristics.CreateDocumentCover(document, uri);                
            }
            m_files.Add(m_cover);

            m_annotationFile = new AnnotationFile(uri);
            m_files.Add(m_annotationFile);
        }

        public override string GetLoanExpirationTime(bool shortForm)
        {
            if (!LoanExpirationDate.HasValue)
            {
                return string.Empty;
            }

            var expirationDate = LoanExpirationDate.Value.ToLocalTime();

            // Both sides are compared in local time; any past expiration gives the expired text.
            if (expirationDate < DateTime.Now)
            {
                return App.GetString(shortForm ? "ExpiredLoanText" : "LoanExpired");
            }

            string remainingTimeText;
            var remainingTime = expirationDate.Subtract(DateTime.Now);

            // Worked cases: 20 minutes gives the half-hour text, 90 minutes the one-hour text, and
            // 5 hours or exactly 24 hours the hours mask with 5 or 24.
            if (remainingTime.TotalMinutes <= 30)
            {
                remainingTimeText = App.GetString("HalfHourLeftLoanTimeText");
            }
            else if (remainingTime.TotalMinutes < 120)
            {
                remainingTimeText = App.GetString("OneHourLeftLoanTimeText");
            }
            else if (remainingTime.TotalHours <= 24)
            {
                remainingTimeText = string.Format(App.GetString("RemainingHoursLoanTimeMask"), (int)remainingTime.TotalHours);
            }
            else if ((int)remainingTime.TotalDays <= 1)
            {
                remainingTimeText = App.GetString("OneDayLeftLoanTimeText");
            }
            else
            {
                remainingTimeText = string.Format(App.GetString("RemainingDaysLoanTimeMask"), (int)remainingTime.TotalDays);
            }

            // The long form wraps the short text in a further message, so both forms share the
            // same thresholds.
            return shortForm ? remainingTimeText : string.Format(App.GetString("TimeRemainingOnLoan"), remainingTimeText);
        }

        public void ExportAnnotationFile(string filename, AnnotationOrder order, ViewModelDoc viewModelDoc, PermissionSet permissions)
        {
            log.Info("ExportAnnotationFile() - to {0}, order:{1}", filename, order);
            try
            {
                // Annotations of Unknown type are dropped before conversion; ToArray runs the
                // query inside the try, so its failures also produce the failure message.
                var annotations = AnnotationFile.GetAnnotations(null, order)
                    .Where(a => a.Type != AnnotationType.Unknown)
                    .Select(a => new AnnotationTextFileData(a, viewModelDoc)).ToArray();

                AnnotationTextFileData.GenerateAnnotationTextFile(filename, this, annotations, permissions);
            }
            catch (Exception ex)
            {
                log.Error(ex, "Exception while trying to export annotations.");
                App.DisplaySimpleMessage("ExportAnnotationFailureTitle", "ExportAnnotationFailureMessage");
                return;
            }

            // Reached only when generation finished without an exception.
            App.DisplaySimpleMessage("ExportAnnotationSucceededTitle", "ExportAnnotationSucceededMessage");
        }

        protected override void SaveFile()
        {
            log.Info("SaveFile (DocumentLibraryItem): Save each child DocumentFile");
            m_files.ForEach(f => f.Save());
        }

        protected override void DeleteFile()
        {
            // The record's filename is read before the children are deleted, and that file is then
            // removed directly as well.
            var filename = m_contentRecord.Filename;
            m_files.ForEach(f => f.Delete());

            try
            {
                File.Delete(filename);
            }
            catch (Exception e)
            {
                log.Error(e, "Exception while trying to erase content record file: " + filename);
            }

            try
            {
                // Only cloud-linked books that are not PDFs have a page map; for id 42 the file is
                // "<EpubPageNamesPath>\42.json".
                var file = LanvovexBook != null && !LanvovexBook.IsPdf ? 
                    string.Format("{0}", Path.Combine(AppSettings.EpubPageNamesPath, string.Format("{0}.json", LanvovexBook.id.ToString()))) : null;

                if (file != null)
                    File.Delete(file);
            }
            catch (Exception e)
            {
                log.Error(e, "Exception while trying to epub page map file: " + filename);
            }
        }
    }
}
