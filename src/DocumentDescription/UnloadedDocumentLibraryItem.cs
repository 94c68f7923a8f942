namespace TormeRa.DocumentDescription
{
    using global::TormeRa.Infractructure;
    using global::TormeRa.Interop;
    using global::TormeRa.Settings;
    using System;
    using System.IO;
    using System.Linq;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Xml;
    using System.Xml.Linq;

    public class UnloadedDocumentLibraryItem : LibraryItem
    {
        /// <summary>
        /// The file extension of the record corresponding to unloaded document records.
        /// </summary>
        private const string c_unloadedDocRecordExtension = ".xml";

        /// <summary>
        /// The name of the node containing the filename of the unloaded document.
        /// </summary>
        private const string c_filenameName = "Filename";

        /// <summary>
        /// The name of the node containing the date at hwich the document was added.
        /// </summary>
        private const string c_addDateName = "AddDate";

        /// <summary>
        /// The name of the node containing the original load result for the document (for example, arter having trying to load it).
        /// </summary>
        private const string c_loadResultName = "LoadResult";

        /// <summary>
        /// The name of the node containing the original filename for the document
        /// </summary>
        private const string c_originalFilenameName = "OriginalFilename";

        /// <summary>
        /// The name of the node containing the original timestamp for the document.
        /// </summary>
        private const string c_originalTimestampName = "OriginalTimestamp";

        /// <summary>
        /// The name of the node containing the type of action used to acquire the document.
        /// </summary>
        private const string c_acquisitionMethodName = "AcquisitionMethod";

        /// <summary>
        /// The cover image for any unloaded document that encountered a load problem.
        /// </summary>
        private static readonly BitmapImage s_errorImage;

        /// <summary>
        /// The cover image for any unloaded document that is locked.
        /// </summary>
        private static readonly BitmapImage s_lockedImage;

        private readonly string m_filename;

        private readonly string m_recordFilename;

        private readonly DateTime m_addDate;

        private readonly DocLoadResult m_docLoadResult;

        private readonly string m_originalFilename;

        private readonly DateTime? m_originalTimestamp;

        private readonly AcquisitionMethodType m_acquisitionMethod;

        private bool m_fileWasDetached;

        public static string Extension
        {
            get { return UnloadedDocumentLibraryItem.c_unloadedDocRecordExtension; }
        }

        public override string Name
        {
            get { return Path.GetFileNameWithoutExtension(this.m_originalFilename); }
        }

        public override string Author
        {
            get { return string.Empty; }
        }

        public override string Publisher
        {
            get { return string.Empty; }
        }

        public override string Isbn
        {
            get { return string.Empty; }
        }

        public override string Description
        {
            get { return string.Empty; }
        }

        public override DateTime AddDate
        {
            get { return this.m_addDate; }
        }

        public override ImageSource CoverImage
        {
            get
            {
                if (this.m_docLoadResult == DocLoadResult.LockedFile)
                {
                    return UnloadedDocumentLibraryItem.s_lockedImage;
                }
                else
                {
                    return UnloadedDocumentLibraryItem.s_errorImage;
                }
            }
        }

        public override string OriginalFilename
        {
            get { return m_originalFilename; }
        }

        public override DateTime? OriginalTimestamp
        {
            get { return this.m_originalTimestamp; }
        }

        public override DateTime? LoanExpirationDate
        {
            get { return null; }
        }

        public AcquisitionMethodType AcquisitionMethod
        {
            get { return this.m_acquisitionMethod; }
        }

        /// <summary>
        /// Static constructor.
        /// </summary>
        static UnloadedDocumentLibraryItem()
        {
            // Static initialization
           
            s_errorImage = AppSettings.GetBitmapFromAssets("cover_error.png");
            s_lockedImage = AppSettings.GetBitmapFromAssets("cover_locked.png");
        }

        private NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Composer
        /// </summary>
        public UnloadedDocumentLibraryItem(Uri uri, FileInfo fileInfo, DocumentTypeCharacteristics characteristics, DocLoadResult result, AcquisitionMethodType acquisitionMethod)
            : base(characteristics)
        {
            log.Info("UnloadedDocumentLibraryItem ctor - uri:{0} file:{1} result:{2} acqMethod:{3}", uri, fileInfo.FullName, result, acquisitionMethod);
            this.m_docLoadResult = result;
            this.m_addDate = DateTime.Now.ToUniversalTime();

            this.m_filename = uri.LocalPath;
            this.m_recordFilename = Path.Combine(AppSettings.ExtraRecordsPath, Path.GetFileName(this.m_filename) + UnloadedDocumentLibraryItem.c_unloadedDocRecordExtension);

            this.m_originalFilename = fileInfo.FullName;
            this.m_originalTimestamp = fileInfo.LastWriteTimeUtc;

            this.m_acquisitionMethod = acquisitionMethod;

            this.m_fileWasDetached = false;
        }

        /// <summary>
        /// Composer
        /// </summary>
        /// <param name="recordFilename">The record filename, without its extension.</param>
        public UnloadedDocumentLibraryItem(string recordFilename)
            : base(recordFilename)
        {
            log.Info("UnloadedDocumentLibraryItem ctor - recordFilename:" + recordFilename);
            this.m_fileWasDetached = false;

            // Load filenames
            this.m_recordFilename = recordFilename + UnloadedDocumentLibraryItem.c_unloadedDocRecordExtension;

            var rootElement = XDocument.Load(this.m_recordFilename).Root;

            var filenameElement = rootElement.Element(UnloadedDocumentLibraryItem.c_filenameName);
            this.m_filename = filenameElement.Value;

            // Read the date and time at which the document has been added to the library.
            var addDateElement = rootElement.Element(UnloadedDocumentLibraryItem.c_addDateName);
            this.m_addDate = XmlConvert.ToDateTime(addDateElement.Value, XmlDateTimeSerializationMode.RoundtripKind);

            var originalFilenameElement = rootElement.Element(UnloadedDocumentLibraryItem.c_originalFilenameName);
            if (originalFilenameElement != null)
            {
                this.m_originalFilename = originalFilenameElement.Value;
            }

            var originalTimestampElement = rootElement.Element(UnloadedDocumentLibraryItem.c_originalTimestampName);

            long originalTimestamp;

            if ((originalTimestampElement != null) && long.TryParse(originalTimestampElement.Value, out originalTimestamp))
            {
                this.m_originalTimestamp = new DateTime(originalTimestamp);
            }

            this.m_docLoadResult = this.GetEnumElementValue<DocLoadResult>(rootElement, UnloadedDocumentLibraryItem.c_loadResultName);
            this.m_acquisitionMethod = this.GetEnumElementValue<AcquisitionMethodType>(rootElement, UnloadedDocumentLibraryItem.c_acquisitionMethodName);
        }

        /// <summary>
        /// Extract the value for a field in the element containing unloaded document informations.
        /// </summary>
        /// <typeparam name="T">The type of the value.</typeparam>
        /// <param name="rootElement">The element containing the whole description of the unloaded document, loaded from the extra record file.</param>
        /// <param name="fieldName">The name of the field to extract.</param>
        /// <returns>The value of the specified field.</returns>
        /// <exception cref="System.IO.InvalidDataException">
        ///     if the field is not present.
        ///     or if the field value is missing or is not well formatted
        /// </exception>
        private T GetEnumElementValue<T>(XElement rootElement, string fieldName) where T : struct
        {
            var element = rootElement.Element(fieldName);

            if (element == null)
            {
                throw new InvalidDataException("The \"" + fieldName + "\" field should be present in the unloaded document record.");
            }

            int index;

            if (!int.TryParse(element.Value, out index))
            {
                throw new InvalidDataException("The \"" + fieldName + "\" field is not a parseable number.");
            }

            return (T)((object)index);
        }

        /// <summary>
        /// Return the loan expiration time, which is always empty for an unloaded document.
        /// </summary>
        /// <param name="shortForm">Use the short form</param>
        /// <returns>An empty string.</returns>
        public override string GetLoanExpirationTime(bool shortForm)
        {
            return string.Empty;
        }

        /// <summary>
        /// Create an URI for the file corresponding to the unloaded document.
        /// </summary>
        /// <returns>The created URI.</returns>
        public Uri CreateUri()
        {
            return new UriBuilder() { Scheme = Uri.UriSchemeFile, Host = string.Empty, Path = this.m_filename }.Uri;
        }

        /// <summary>
        /// Create a FileInfo instance corresponding to the file containing the document corresponding to this unloaded document record.
        /// </summary>
        public FileInfo CreateFileInfo()
        {
            return new FileInfo(this.m_filename);
        }

        /// <summary>
        /// Indicates that the corresponding decrypted document file where detached, i.e. must not be deleted off we delete the unloaded document record.
        /// </summary>
        public void DetachFile()
        {
            this.m_fileWasDetached = true;
        }

        /// <summary>
        /// Save the content of the extra record file.
        /// </summary>
        protected override void SaveFile()
        {
            log.Info("SaveFile()");
            var rootElement =
                new XElement( "UnloadedDocumentRecord",
                    new XElement(UnloadedDocumentLibraryItem.c_filenameName, this.m_filename),
                    new XElement(UnloadedDocumentLibraryItem.c_addDateName, XmlConvert.ToString(this.m_addDate, XmlDateTimeSerializationMode.RoundtripKind)),
                    new XElement(UnloadedDocumentLibraryItem.c_loadResultName, (int)this.m_docLoadResult),
                    new XElement(UnloadedDocumentLibraryItem.c_originalFilenameName, this.m_originalFilename),
                    new XElement(UnloadedDocumentLibraryItem.c_originalTimestampName, this.m_originalTimestamp.Value.Ticks.ToString()),
                    new XElement(UnloadedDocumentLibraryItem.c_acquisitionMethodName, (int)this.m_acquisitionMethod)
                );

            try
            {
                XmlWriterSettings settings = new XmlWriterSettings();

                settings.Indent = true;

                using (var writer = XmlWriter.Create(this.m_recordFilename, settings))
                {
                    rootElement.WriteTo(writer);
                }
            }
            catch (Exception x)
            {
                log.Error(x, "Exception while trying to write the UnloadedDocumentRecord file: " + this.m_filename);
            }
        }

        /// <summary>
        /// Delete the file associated to this unloaded document.
        /// </summary>
        protected override void DeleteFile()
        {
            log.Info("DeleteFile()");
            try
            {
                log.Debug("  Delete record file " + m_recordFilename);
                File.Delete(this.m_recordFilename);
            }
            catch (Exception x)
            {
                log.Error(x, "Exception while trying to delete the record file for unloaded document " + this.m_recordFilename);
            }
            if (this.m_fileWasDetached == false) {
                try
                {
                    log.Debug("  Delete file {0} (file wasn't detached)", m_filename);
                    File.Delete(this.m_filename);
                }
                catch (Exception x)
                {
                    log.Error(x, "Exception while trying to delete the file corresponding to an unloaded document: " + this.m_filename);
                }
            }
        }
    }
}
