/*
 * Records where a document was last read: a bookmark string, a page number string and a timestamp.
 * An instance is built either from a stored "lastRead" element or from fresh values stamped with
 * the current UTC time. GetXElement writes the same three child names the XML constructor
 * requires, so the output can be read back.
 */
using System;
using System.Xml;
using System.Xml.Linq;

namespace TormeRa.DocumentDescription
{
    public class DocumentLastRead : DocumentData
    {
        private const string c_lastReadName = "lastRead";
        private const string c_dateName = "date";
        private const string c_bookmarkName = "bookmark";
        private const string c_lastPageNumberName = "lastPageNumber";

        private readonly DateTime m_date;
        private readonly string m_bookmark;
        private readonly string m_lastPageNumber;
        public static string XmlName { get { return c_lastReadName; } }

        public string Bookmark
        {
            get { return m_bookmark; }
        }

        public string LastPageNumber
        {
            get { return m_lastPageNumber; }
        }

        public DateTime Date
        {
            get { return m_date; }
        }

        public DocumentLastRead(XNamespace digitalPublishingNamespace, XElement lastRead)
        {
            // All three children are required, so a missing one throws InvalidDataException;
            // RoundtripKind keeps the UTC or local kind that was written.
            m_date = XmlConvert.ToDateTime(GetElementValue(lastRead, digitalPublishingNamespace, c_dateName), XmlDateTimeSerializationMode.RoundtripKind);
            m_bookmark = GetElementValue(lastRead, digitalPublishingNamespace, c_bookmarkName);
            m_lastPageNumber = GetElementValue(lastRead, digitalPublishingNamespace, c_lastPageNumberName);
        }

        public DocumentLastRead(string bookmark, string lastPageNumber)
        {
            m_bookmark = bookmark;
            m_lastPageNumber = lastPageNumber;
            // Stored as UTC, so the serialized date carries a UTC marker under RoundtripKind.
            m_date = DateTime.Now.ToUniversalTime();
        }

        public override XElement GetXElement(XNamespace digitalPublishingNamespace)
        {
            return new XElement(digitalPublishingNamespace + c_lastReadName,
                new XElement(digitalPublishingNamespace + c_dateName, XmlConvert.ToString(m_date, XmlDateTimeSerializationMode.RoundtripKind)),
                new XElement(digitalPublishingNamespace + c_bookmarkName, m_bookmark),
                new XElement(digitalPublishingNamespace + c_lastPageNumberName, m_lastPageNumber));
        }
    }
}
