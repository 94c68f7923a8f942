/*
 * Represents a stored content record: an XML file in the content-records folder that links one
 * piece of content, by URI, to the date it was added and to its metadata, private data and
 * optional last-read data. One constructor builds a new record from a native document handle. The
 * other loads an existing record file and throws InvalidDataException when a required element is
 * missing. The data pieces share one array indexed by the DataPiece enum, so loading, the typed
 * properties and SaveFile all agree on their slots. SaveFile and DeleteFile write or remove the
 * record file and log I/O errors rather than rethrow them.
 */
using TormeRa.Settings;
using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace TormeRa.DocumentDescription
{
    public class ContentRecord : DocumentFile
    {
        /// <summary>
        /// Indices into m_dataPieces; NumOfPieces is used as the array length, so any new piece
        /// must be added before it.
        /// </summary>
        enum DataPiece { Metadata = 0, PrivateData = 1, LastRead = 2, NumOfPieces = 3 };

        const string c_contentRecordExtension = ".xml";
        const string c_addDateName = "addDate";
        const string c_contentName = "content";
        const string c_hrefAttribute = "href";
        const string c_filenameAttribute = "filename";

        readonly DateTime m_addDate;
        /// <summary>
        /// Slots hold null until filled; the LastRead slot stays null in a newly built record and
        /// in a loaded one without a lastRead element.
        /// </summary>
        readonly DocumentData[] m_dataPieces;
        /// <summary>
        /// Path of the record XML file itself, which is not the content path that the Filename
        /// property returns.
        /// </summary>
        readonly string m_filename;
        readonly Uri m_uri;

        public static string Extension { get { return c_contentRecordExtension; } }
        /// <summary>
        /// Falls back to an empty string when the metadata slot is null or holds another
        /// DocumentData type.
        /// </summary>
        public string Title { get { DocumentMetadata meta = m_dataPieces[(int)DataPiece.Metadata] as DocumentMetadata; return (meta != null) ? meta.Title : string.Empty; } }
        public DateTime AddDate { get { return m_addDate; } }

        // Returns a "file:" Uri if the content is stored in the local file system.
        public Uri Uri { get { return m_uri; } }

        /// <summary>
        /// Derived from the content URI, so it names the content file, not the record file in
        /// m_filename.
        /// </summary>
        public string Filename { get { return m_uri.LocalPath; } }

        public DocumentMetadata Metadata { get { return m_dataPieces[(int)DataPiece.Metadata] as DocumentMetadata; } }
        public DocumentPrivateData PrivateData { get { return m_dataPieces[(int)DataPiece.PrivateData] as DocumentPrivateData; } }
        public DocumentLastRead LastRead
        {
            get { return m_dataPieces[(int)DataPiece.LastRead] as DocumentLastRead; }
            // Assigning null clears the piece, and SaveFile then leaves it out of the XML.
            set { m_dataPieces[(int)DataPiece.LastRead] = value; }
        }

        private NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        public ContentRecord(IntPtr document, Uri uri, FileInfo fileInfo, DocumentPassword password, string identifier = null)
        {
            // Stored in UTC so that SaveFile's round-trip serialization keeps the UTC kind when
            // the record is written and read back.
            m_addDate = DateTime.Now.ToUniversalTime();
            m_uri = uri;
            // The record is named after the content file: a URI whose local path ends in book.epub
            // gives book.epub.xml inside AppSettings.ContentRecordsPath.
            m_filename = Path.Combine(AppSettings.ContentRecordsPath, Path.GetFileName(uri.LocalPath) + c_contentRecordExtension);

            m_dataPieces = new DocumentData[(int)DataPiece.NumOfPieces];
            // Add metadata object.
            m_dataPieces[(int)DataPiece.Metadata] = new DocumentMetadata(document, identifier);
            // Add private data object.
            m_dataPieces[(int)DataPiece.PrivateData] = new DocumentPrivateData(document, fileInfo, password);
        }

        public ContentRecord(string filename)
        {
            // The argument is a path without the record extension, so records/book.epub becomes
            // records/book.epub.xml.
            m_filename = filename + c_contentRecordExtension;
            m_dataPieces = new DocumentData[(int)DataPiece.NumOfPieces];

            XElement root = XDocument.Load(m_filename).Root;

            // Get the add date.
            XElement addDate = GetDataElement(root, c_addDateName);
            // RoundtripKind restores the DateTimeKind that SaveFile wrote, so a UTC date comes
            // back as UTC.
            m_addDate = XmlConvert.ToDateTime(addDate.Value, XmlDateTimeSerializationMode.RoundtripKind);

            // Get the content href.
            XElement contentElement = GetDataElement(root, c_contentName);

            // Look for an href attribute, these are used for entitled content.
            XAttribute href = contentElement.Attribute(c_hrefAttribute);
            if (href != null)
            {
                // SaveFile always writes an href, so every record saved by this class is read back
                // through this branch.
                m_uri = new Uri(href.Value);
            }
            else
            {
                // If there's no href attribute, look for a filename attribute - these are for sideloaded content.
                XAttribute filenameAttr = contentElement.Attribute(c_filenameAttribute);
                if (filenameAttr == null)
                {
                    log.Error("The content element in the Content Record must have either a \"href\" attribute or a \"filename\" attribute");
                    throw new InvalidDataException("The content element in the Content Record must have either a \"href\" attribute or a \"filename\" attribute");
                }

                // Get the absolute path of the content file.
                string path = null;
                // An absolute filename is used as-is; a relative one such as a.pdf is combined
                // with AppSettings.DocumentsPath.
                if (Path.IsPathRooted(filenameAttr.Value))
                {
                    path = filenameAttr.Value;
                }
                else
                {
                    path = Path.Combine(AppSettings.DocumentsPath, filenameAttr.Value);
                }

                // Create a Uri from the absolute path.
                UriBuilder builder = new UriBuilder();
                builder.Scheme = Uri.UriSchemeFile;
                // An empty host gives a file URI that points at the local path.
                builder.Host = string.Empty;
                builder.Path = path;

                m_uri = builder.Uri;
            }

            // Get Document Metadata
            m_dataPieces[(int)DataPiece.Metadata] = new DocumentMetadata(GetDataElement(root, DocumentMetadata.XmlName));

            // Get DocumentPrivateData
            m_dataPieces[(int)DataPiece.PrivateData] = new DocumentPrivateData(GetDataElement(root, DocumentPrivateData.XmlName));

            // Get DocumentLastRead
            // LastRead isn't mandatory, so if we don't find it that's O.K.
            XElement lastReadElement = root.Element(DocumentXmlNamespaces.DigitalPublishingNamespace + DocumentLastRead.XmlName);
            if (lastReadElement != null)
            {
                m_dataPieces[(int)DataPiece.LastRead] = new DocumentLastRead(DocumentXmlNamespaces.DigitalPublishingNamespace, lastReadElement);
            }
        }

        private XElement GetDataElement(XElement root, string xmlName)
        {
            // Matches only in the digital publishing namespace; a child with the same local name
            // in another namespace counts as missing.
            XElement element = root.Element(DocumentXmlNamespaces.DigitalPublishingNamespace + xmlName);
            if (element == null)
            {
                log.Error("A content record must have a '{0}' element in it", xmlName);
                throw new InvalidDataException(string.Format("A Content Record must have a \"{0}\" element in it.", xmlName));
            }
            return element;
        }

        protected override void SaveFile()
        {
            log.Info("SaveFile (ContentRecord): " + m_filename);
            // The root declares the Dublin Core and Digital Editions prefixes plus the default
            // namespace, so the data pieces' child elements can use them.
            XElement root = new XElement(DocumentXmlNamespaces.DigitalPublishingNamespace + "contentRecord",
                new XAttribute(XNamespace.Xmlns + DocumentXmlNamespaces.DublinCorePrefix, DocumentXmlNamespaces.DublinCoreUrl),
                new XAttribute(XNamespace.Xmlns + DocumentXmlNamespaces.DigitalEditionsPrefix, DocumentXmlNamespaces.DigitalEditionsUrl),
                new XAttribute("xmlns", DocumentXmlNamespaces.DigitalPublishingUrl));

            // Add the download date.
            root.Add(new XElement(DocumentXmlNamespaces.DigitalPublishingNamespace + c_addDateName, XmlConvert.ToString(AddDate, XmlDateTimeSerializationMode.RoundtripKind)));

            // Add the document uri.
            root.Add(new XElement(DocumentXmlNamespaces.DigitalPublishingNamespace + c_contentName, new XAttribute(c_hrefAttribute, m_uri.ToString())));

            // Add all of the data pieces.
            foreach (DocumentData dataPiece in m_dataPieces)
            {
                // The last read value is null until the user reads a document.
                if (dataPiece != null)
                    root.Add(dataPiece.GetXElement(DocumentXmlNamespaces.DigitalPublishingNamespace));
            }

            // Set writer settings to indent the document.
            try
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;

                // Overwrites any existing record file; a write failure is caught and logged only,
                // so the caller is not told that the save failed.
                using (XmlWriter writer = XmlWriter.Create(m_filename, settings))
                {
                    root.WriteTo(writer);
                }
            }
            catch (Exception e)
            {
                log.Error(e, "Exception while trying to write the content record file ({0})", new object[] { m_filename });
            }
        }

        protected override void DeleteFile()
        {
            log.Info("DeleteFile() (" + m_filename + ")");
            try
            {
                // A missing file does not throw here; any other failure is logged and swallowed.
                File.Delete(m_filename);
            }
            catch (Exception e)
            {
                log.Error(e, "Exception while trying to delete the Content Record file.");
            }
        }
    }
}
