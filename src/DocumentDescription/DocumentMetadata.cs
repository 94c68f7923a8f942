/*
 * Holds a document's Dublin Core identifier, title, creator and publisher. The values come either
 * from a stored "metadata" element or from the open native document. For native reads, each text
 * field prefers the "Fennovan.meta" key and falls back to the matching "DC." key when that is
 * empty, and the identifier can be forced by the caller. Text values are HTML-decoded on both
 * paths, and GetXElement writes all four into the Dublin Core namespace inside a wrapper element
 * named in the caller's namespace.
 */
using System;
using System.Net;
using System.Text;
using System.Xml.Linq;
using TormeRa.Interop;
using NLog;

namespace TormeRa.DocumentDescription
{
    public class DocumentMetadata : DocumentData
    {
        private const string c_metadataName = "metadata";
        private const string c_identifierName = "identifier";
        private const string c_titleName = "title";
        private const string c_authorName = "creator";
        private const string c_publisherName = "publisher";

        private const string c_identifierKey = "DC.identifier";
        private const string c_titleKey = "DC.title";
        private const string c_authorKey = "DC.creator";
        private const string c_publisherKey = "DC.publisher";

        private const string c_metaTitleKey = "Fennovan.metatitle";
        private const string c_metaAuthorKey = "Fennovan.metacreator";
        private const string c_metaPublisherKey = "Fennovan.metapublisher";

        private readonly string m_identifier;
        private readonly string m_title;
        private readonly string m_author;
        private readonly string m_publisher;
        public static string XmlName { get { return c_metadataName; } }

        public string Identifier
        {
            get { return m_identifier; }
        }

        public string Title
        {
            get { return m_title; }
        }

        public string Author
        {
            get { return m_author; }
        }

        public string Publisher
        {
            get { return m_publisher; }
        }
        Logger log = LogManager.GetCurrentClassLogger();

        public DocumentMetadata(XElement metadata)
        {
            // All four elements are required, so a stored record missing any of them throws
            // InvalidDataException.
            m_identifier = GetElementValue(metadata, DocumentXmlNamespaces.DublinCoreNamespace, c_identifierName);
            // Entities are decoded, so a stored "A &amp;amp; B" becomes "A & B".
            m_title = WebUtility.HtmlDecode(GetElementValue(metadata, DocumentXmlNamespaces.DublinCoreNamespace, c_titleName));
            m_author = WebUtility.HtmlDecode(GetElementValue(metadata, DocumentXmlNamespaces.DublinCoreNamespace, c_authorName));
            m_publisher = WebUtility.HtmlDecode(GetElementValue(metadata, DocumentXmlNamespaces.DublinCoreNamespace, c_publisherName));
        }
    
        public DocumentMetadata(IntPtr document, string forceId = null)
        {
            // A forced id replaces the document's own DC.identifier, which is how a matched cloud
            // resource id reaches the record.
            if (forceId != null)
            {
                log.Debug("Overriding DC:identifier in DocumentMetadata to {0}", forceId);
                m_identifier = forceId;
            }
            else
            {
                m_identifier = GetMetadata(document, c_identifierKey);
            }

            m_title = WebUtility.HtmlDecode(GetMetaMetadata(document, c_metaTitleKey, c_titleKey));
            m_author = WebUtility.HtmlDecode(GetMetaMetadata(document, c_metaAuthorKey, c_authorKey));
            m_publisher = WebUtility.HtmlDecode(GetMetaMetadata(document, c_metaPublisherKey, c_publisherKey));
        }

        private string GetMetaMetadata(IntPtr document, string metaMetadataName, string metadataName)
        {
            var metaMetadata = GetMetadata(document, metaMetadataName);
            // An empty or missing meta value falls back, so a document with only DC.title still
            // gets a title.
            return (string.IsNullOrEmpty(metaMetadata)) ? GetMetadata(document, metadataName) : metaMetadata;
        }

        private string GetMetadata(IntPtr document, string metadataName)
        {
            // native code - dublin core data embedded in the publication can be retrieved using 
            // language-neutral key names - "DC.identifier" etc
            log.Debug("GetMetadata - to native - '" + metadataName + "'");
            var capacity = NativeCommandExecutor.Instance.GetMetadataSize(document, metadataName);
            // A size of zero or less means the key is absent, and an empty string is returned
            // without a second native call.
            if (capacity <= 0)
            {
                return string.Empty;
            }

            //Note: Under Visual C++ two characters are required for the \0 terminator so we add 2 over the actual string size
            var builder = new StringBuilder(capacity + 2);
            NativeCommandExecutor.Instance.GetMetadata(document, metadataName, builder, builder.Capacity);
            return builder.ToString();
        }

        public override XElement GetXElement(XNamespace digitalPublishingNamespace)
        {
            // The wrapper element uses the caller's namespace while its children use the Dublin
            // Core namespace, matching what the XML constructor expects.
            return new XElement(digitalPublishingNamespace + c_metadataName,
                new XElement(DocumentXmlNamespaces.DublinCoreNamespace + c_identifierName, Identifier),
                new XElement(DocumentXmlNamespaces.DublinCoreNamespace + c_titleName, Title),
                new XElement(DocumentXmlNamespaces.DublinCoreNamespace + c_authorName, Author),
                new XElement(DocumentXmlNamespaces.DublinCoreNamespace + c_publisherName, Publisher));
        }
    }
}
