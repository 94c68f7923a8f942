using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Linq;
using TormeRa.Interop;
using TormeRa.Settings;

namespace TormeRa.DocumentDescription
{
    /// <summary>
    /// Represents the portion of the Lanvovex DRM structure that is intended
    /// to be kept private from the general user.
    /// </summary>
    public class DocumentPrivateData : DocumentData
    {
        #region Fields
        private const string c_privateDataName = "privateData"; // xml element name
        private const string c_pageCountName = "totalPageCount"; // xml element name
        private const string c_isPasswordProtectedName = "set"; // xml element name
        private const string c_passwordName = "var"; // xml element name
        private const string c_isPassHashProtected = "phs";
        private const string c_passHashUsername = "phn";
        private const string c_passHashPassword = "php";
        private const string c_loanExpirationDate = "loanExpirationDate"; // xml element name
        private const string c_loanId = "loanId"; // xml element name
        private const string c_timestampQueue = "timestampQueue"; // xml element name
        private const string c_lastTripwirePercentage = "tripwire"; // xml element name
        private const string c_totalTimeSpent = "timeSpent"; // xml element name
        private const string c_firstTimeRead = "firstTime"; // xml element name
        private const string c_declinedToSynchronize = "declined"; // xml element name
        private const string c_originalFilename = "originalFilename"; // xml element name
        private const string c_originalTimestamp = "originalTimestamp"; // xml element name

        private readonly Int64 m_pageCount;
        private readonly DocumentPassword m_password;
        private readonly DateTime? m_loanExpirationDate;
        private readonly string m_loanId;
        private readonly TimestampQueue m_timestampQueue;
        private readonly string m_originalFilename;
        private readonly DateTime? m_originalTimestamp;

        private Int64? m_firstReadDate;

        private static readonly byte[] s_iv = new byte[]{
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        #endregion

        #region Properties

        /// <summary>
        /// Public XML name for this portion of the Lanvovex DRM.
        /// </summary>
        public static string XmlName { get { return c_privateDataName; } }

        /// <summary>
        /// Number of pages in the document
        /// </summary>
        public Int64 PageCount { get { return m_pageCount; } }

        /// <summary>
        /// Contains password for document, if it is password protected
        /// </summary>
        public DocumentPassword Password { get { return m_password; } }

        /// <summary>
        /// Date that computer installation will expire for a borrowed document
        /// </summary>
        public DateTime? LoanExpirationDate { get { return m_loanExpirationDate; } }

        /// <summary>
        /// Identifier for borrowed document loan
        /// </summary>
        public string LoanId { get { return m_loanId; } }

        /// <summary>
        /// Date that the user first read this document
        /// </summary>
        public Int64? FirstReadDate { get { return m_firstReadDate; } }

        /// <summary>
        /// Encapsulation of the timestamp queue.
        /// </summary>
        public TimestampQueue TimestampQueue { get { return m_timestampQueue; } }

        /// <summary>
        /// Returns the filename of the original document (before Lanvovex DRM processing put it in the proper Lanvovex directory).
        /// </summary>
        public string OriginalFilename { get { return m_originalFilename; } }

        /// <summary>
        /// Returns the original document's timestamp (before Lanvovex DRM processing put it in the proper Lanvovex directory).
        /// </summary>
        public DateTime? OriginalTimestamp { get { return m_originalTimestamp; } }

        /// <summary>
        /// Percentage through the document last time user read it
        /// </summary>
        public int LastTripwirePercentage { get; set; }

        /// <summary>
        /// Total time that document was opened in the Tormera
        /// </summary>
        public int TotalTimeSpent { get; set; }
        #endregion Properties

        #region Constructors
        /// <summary>
        /// Constructs a new instance by extracting the necessary information from the native document
        /// </summary>
        public DocumentPrivateData(IntPtr document, System.IO.FileInfo fileInfo, DocumentPassword password)
        {
            m_pageCount = NativeCommandExecutor.Instance.GetPageCount(document);

            m_password = password;
            m_timestampQueue = new TimestampQueue(string.Empty);

            PermissionSet permissionSet = new PermissionSet(document);
            m_loanId = permissionSet.LoanId;
            if (!string.IsNullOrEmpty(m_loanId))
            {
                m_loanExpirationDate = permissionSet.LoanExpiration;
            }

            LastTripwirePercentage = 0;
            TotalTimeSpent = 0;

            m_originalFilename = fileInfo.FullName;
            m_originalTimestamp = fileInfo.LastWriteTimeUtc;
        }

        /// <summary>
        /// Constructs a new instance by parsing the data in the XML element
        /// </summary>
        /// <param name="privateData">XML DOM Element object contain the necessary information to construct a new instance</param>
        public DocumentPrivateData(XElement privateData)
        {
            if (!Int64.TryParse(GetElementValue(privateData, DocumentXmlNamespaces.DigitalEditionsNamespace, c_pageCountName), out m_pageCount))
                throw new InvalidDataException("Value of page count cannot be parsed as a number.");

            if (GetOptionalBooleanElementValue(privateData, DocumentXmlNamespaces.DigitalEditionsNamespace, c_isPassHashProtected, false))
            {
                string encryptedUsername = GetElementValue(privateData, DocumentXmlNamespaces.DigitalEditionsNamespace, c_passHashUsername);
                string username = DecryptData(encryptedUsername);
                string encryptedPassword = GetElementValue(privateData, DocumentXmlNamespaces.DigitalEditionsNamespace, c_passHashPassword);
                string password = DecryptData(encryptedPassword);

                m_password = new DocumentPassHashCredentials(username, password);
            }
            else if (GetOptionalBooleanElementValue(privateData, DocumentXmlNamespaces.DigitalEditionsNamespace, c_isPasswordProtectedName, false))
            {
                string encryptedPassword = GetElementValue(privateData, DocumentXmlNamespaces.DigitalEditionsNamespace, c_passwordName);
                string password = DecryptData(encryptedPassword);
                m_password = new DocumentSimplePassword(password);
            }
            else
                m_password = new DocumentPassword(); // empty version that isn't set and has no text

            m_loanId = GetOptionalElementValue(privateData, DocumentXmlNamespaces.DigitalEditionsNamespace, c_loanId);
            m_loanExpirationDate = GetOptionalDateTimeElementValue(privateData, DocumentXmlNamespaces.DigitalEditionsNamespace, c_loanExpirationDate);

            m_timestampQueue = new TimestampQueue(GetOptionalElementValue(privateData, DocumentXmlNamespaces.DigitalEditionsNamespace, c_timestampQueue));

            LastTripwirePercentage = GetOptionalIntElementValue(privateData, DocumentXmlNamespaces.DigitalEditionsNamespace, c_lastTripwirePercentage, 0);
            TotalTimeSpent = GetOptionalIntElementValue(privateData, DocumentXmlNamespaces.DigitalEditionsNamespace, c_totalTimeSpent, 0);
            m_firstReadDate = GetOptionalNullableLongElementValue(privateData, DocumentXmlNamespaces.DigitalEditionsNamespace, c_firstTimeRead);

            m_originalFilename = GetOptionalElementValue(privateData, DocumentXmlNamespaces.DigitalEditionsNamespace, c_originalFilename);
            var originalTimestampLong = GetOptionalNullableLongElementValue(privateData, DocumentXmlNamespaces.DigitalEditionsNamespace, c_originalTimestamp);
            if (originalTimestampLong.HasValue)
            {
                m_originalTimestamp = new DateTime(originalTimestampLong.Value);
            }
        }
        #endregion

        #region Methods
        private string DecryptData(string encryptedText)
        {
            byte[] cipherText = Convert.FromBase64String(encryptedText);
            using (var algorithm = new AesManaged())
            {
                algorithm.Key = PersistentSettings.Instance.EncryptionKey;
                algorithm.IV = s_iv;

                ICryptoTransform decryptor = algorithm.CreateDecryptor(algorithm.Key, algorithm.IV);
                using (MemoryStream msDecrypt = new MemoryStream(cipherText))
                {
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                        {
                            return srDecrypt.ReadToEnd();
                        }
                    }
                }
            }
        }

        private string EncryptData(string clearText)
        {
            byte[] cipherText;
            using (var algorithm = new AesManaged())
            {
                algorithm.Key = PersistentSettings.Instance.EncryptionKey;
                algorithm.IV = s_iv;

                ICryptoTransform encryptor = algorithm.CreateEncryptor(algorithm.Key, algorithm.IV);
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter writer = new StreamWriter(csEncrypt))
                        {
                            writer.Write(clearText);
                        }
                        cipherText = msEncrypt.ToArray();
                    }
                }
            }

            return Convert.ToBase64String(cipherText);
        }

        /// <summary>
        /// Set first read date using current time, but only if it doesn't already have a value
        /// </summary>
        public void SetFirstReadDate()
        {
            if (m_firstReadDate != null)
                return;

            m_firstReadDate = AppSettings.ConvertDateTimeToUnixTimestamp(DateTime.UtcNow);
        }

        /// <summary>
        /// Returns an XML DOM Element object containing information about the private DRM data.
        /// </summary>
        /// <param name="digitalPublishingNamespace">XML namespace object to use when creating XML element names.</param>
        /// <returns>An XML DOM Element object containing information about the private DRM data</returns>
        /// <remarks>
        /// We generate a string representation of the timestamp queue object because a TimestampQueue object is a
        /// generic Queue and the XML DOM cannot serialize Queue classes.
        /// </remarks>
        public override XElement GetXElement(XNamespace digitalPublishingNamespace)
        {
            var xmlName = digitalPublishingNamespace + c_privateDataName;
            var itemList = new object[] {
                new XElement(DocumentXmlNamespaces.DigitalEditionsNamespace + c_pageCountName, PageCount.ToString()),
                new XElement(DocumentXmlNamespaces.DigitalEditionsNamespace + c_timestampQueue, m_timestampQueue.ToString()),
                new XElement(DocumentXmlNamespaces.DigitalEditionsNamespace + c_lastTripwirePercentage, LastTripwirePercentage.ToString()),
                new XElement(DocumentXmlNamespaces.DigitalEditionsNamespace + c_totalTimeSpent, TotalTimeSpent.ToString()),
                new XElement(DocumentXmlNamespaces.DigitalEditionsNamespace + c_firstTimeRead, m_firstReadDate.ToString()),
                new XElement(DocumentXmlNamespaces.DigitalEditionsNamespace + c_originalFilename, m_originalFilename),
                new XElement(DocumentXmlNamespaces.DigitalEditionsNamespace + c_originalTimestamp,
                    m_originalTimestamp == null ? "" : (m_originalTimestamp.Value.Ticks.ToString()))
            };

            var privateDataElement = new XElement(xmlName, itemList);

            if (m_loanExpirationDate != null)
            {
                privateDataElement.Add(
                    new XElement(DocumentXmlNamespaces.DigitalEditionsNamespace + c_loanId, m_loanId),
                    new XElement(DocumentXmlNamespaces.DigitalEditionsNamespace + c_loanExpirationDate, m_loanExpirationDate.Value.ToString()));
            }

            if (m_password != null && m_password.IsSet)
            {
                if (m_password is DocumentSimplePassword)
                {
                    privateDataElement.Add(new XElement(DocumentXmlNamespaces.DigitalEditionsNamespace + c_isPasswordProtectedName, ConvertBooleanValueForStorage(m_password.IsSet)));
                    DocumentSimplePassword simplePassword = m_password as DocumentSimplePassword;
                    privateDataElement.Add(new XElement(DocumentXmlNamespaces.DigitalEditionsNamespace + c_passwordName, EncryptData(simplePassword.Text)));
                }
                else if (m_password is DocumentPassHashCredentials)
                {
                    privateDataElement.Add(new XElement(DocumentXmlNamespaces.DigitalEditionsNamespace + c_isPassHashProtected, ConvertBooleanValueForStorage(m_password.IsSet)));
                    DocumentPassHashCredentials passHash = m_password as DocumentPassHashCredentials;
                    privateDataElement.Add(new XElement(DocumentXmlNamespaces.DigitalEditionsNamespace + c_passHashUsername, EncryptData(passHash.Username)));
                    privateDataElement.Add(new XElement(DocumentXmlNamespaces.DigitalEditionsNamespace + c_passHashPassword, EncryptData(passHash.Password)));
                }
            }
            
            return privateDataElement;
        }
        #endregion
    }
}
