using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using TormeRa.Infractructure.References;
using TormeRa.Reader;

namespace TormeRa.Settings
{
    /// <summary>
    /// The program's state kept between runs (account, update checks, last document, reader choices), in an XML
    /// file with one element per setting.  Each change is written at once.
    /// </summary>
    public class PersistentSettings
    {
        private const string c_filename = "PersistentSettings.xml";
        private const string c_rootElementName = "persistentSettings";
        private const int c_encryptionKeyLength = 32;

        private static readonly Lazy<PersistentSettings> s_instance =
            new Lazy<PersistentSettings>(() => new PersistentSettings(Path.Combine(AppSettings.DataPath, c_filename)));
        private static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        private readonly string m_filename;
        private readonly XElement m_settings;

        public static PersistentSettings Instance
        {
            get { return s_instance.Value; }
        }

        /// <summary>
        /// Open the settings kept in the given file
        /// </summary>
        public PersistentSettings(string filename)
        {
            m_filename = filename;
            m_settings = new XElement(c_rootElementName);
            if (File.Exists(filename))
            {
                try
                {
                    m_settings = XElement.Load(filename);
                }
                catch (Exception ex)
                {
                    log.Error(ex, "Cannot read the settings file " + filename);
                }
            }
        }

        public string LanvovexUserId
        {
            get { return GetValue("lanvovexUserId"); }
            set { SetValue("lanvovexUserId", value); }
        }

        /// <summary>
        /// Kept protected for the current user (Windows data protection), never as clear text
        /// </summary>
        public string LanvovexPassword
        {
            get
            {
                string value = GetValue("lanvovexPassword");
                return value == null ? null : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser));
            }
            set
            {
                SetValue("lanvovexPassword", value == null ? null :
                    Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser)));
            }
        }

        public string PrimaryUserId
        {
            get { return GetValue("primaryUserId"); }
            set { SetValue("primaryUserId", value); }
        }

        public bool SyncEnabled
        {
            get { return GetValue("syncEnabled") == XmlConvert.ToString(true); }
            set { SetValue("syncEnabled", XmlConvert.ToString(value)); }
        }

        public bool IsDataOptIn
        {
            get { return GetValue("dataOptIn") == XmlConvert.ToString(true); }
            set { SetValue("dataOptIn", XmlConvert.ToString(value)); }
        }

        public DateTime? LastServerMessageCheck
        {
            get { return GetDateTime("lastServerMessageCheck"); }
            set { SetDateTime("lastServerMessageCheck", value); }
        }

        public DateTime? LastServerMessageTimestamp
        {
            get { return GetDateTime("lastServerMessageTimestamp"); }
            set { SetDateTime("lastServerMessageTimestamp", value); }
        }

        public string LastDocumentName
        {
            get { return GetValue("lastDocumentName"); }
            set { SetValue("lastDocumentName", value); }
        }

        /// <summary>
        /// The AES key of the passwords kept in the content records, made on first use
        /// </summary>
        public byte[] EncryptionKey
        {
            get
            {
                lock (m_settings)
                {
                    string key = GetValue("encryptionKey");
                    if (key == null)
                    {
                        byte[] newKey = new byte[c_encryptionKeyLength];
                        using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                        {
                            random.GetBytes(newKey);
                        }
                        key = Convert.ToBase64String(newKey);
                        SetValue("encryptionKey", key);
                    }

                    return Convert.FromBase64String(key);
                }
            }
            set { SetValue("encryptionKey", value == null ? null : Convert.ToBase64String(value)); }
        }

        public bool AdvancedSettingsActive
        {
            get { return GetValue("advancedSettingsActive") == XmlConvert.ToString(true); }
            set { SetValue("advancedSettingsActive", XmlConvert.ToString(value)); }
        }

        public ReferenceStyle ReferenceStyle
        {
            get
            {
                ReferenceStyle referenceStyle;
                return Enum.TryParse(GetValue("referenceStyle"), out referenceStyle) ? referenceStyle : default(ReferenceStyle);
            }
            set { SetValue("referenceStyle", value.ToString()); }
        }

        public ZoomModes? LastZoomMode
        {
            get
            {
                ZoomModes zoomMode;
                return Enum.TryParse(GetValue("lastZoomMode"), out zoomMode) ? zoomMode : (ZoomModes?)null;
            }
            set { SetValue("lastZoomMode", value?.ToString()); }
        }

        private DateTime? GetDateTime(string name)
        {
            string value = GetValue(name);
            return value == null ? (DateTime?)null : XmlConvert.ToDateTime(value, XmlDateTimeSerializationMode.RoundtripKind);
        }

        private void SetDateTime(string name, DateTime? value)
        {
            SetValue(name, value.HasValue ? XmlConvert.ToString(value.Value, XmlDateTimeSerializationMode.RoundtripKind) : null);
        }

        private string GetValue(string name)
        {
            lock (m_settings)
            {
                return (string)m_settings.Element(name);
            }
        }

        /// <summary>
        /// Set (or with null, remove) a value, and write the file
        /// </summary>
        private void SetValue(string name, string value)
        {
            lock (m_settings)
            {
                m_settings.SetElementValue(name, value);
                try
                {
                    m_settings.Save(m_filename);
                }
                catch (Exception ex)
                {
                    log.Error(ex, "Cannot write the settings file " + m_filename);
                }
            }
        }
    }
}
