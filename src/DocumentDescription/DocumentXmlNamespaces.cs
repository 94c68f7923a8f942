using System.Xml.Linq;

namespace TormeRa.DocumentDescription
{
    /// <summary>
    /// Central place for XML namespaces and prefixes used in Lanvovex DRM
    /// </summary>
    public static class DocumentXmlNamespaces
    {
        #region Fields
        private const string c_xhtmlUrl = "http://www.w3.org/1999/xhtml";
        private const string c_digitalPublishingUrl = "http://ns.adobe.com/digitalpublishing";
        private const string c_digitalEditionsUrl = "http://ns.adobe.com/digitaleditions";
        private const string c_dublinCoreUrl = "http://purl.org/dc/elements/1.1/";
        private const string c_annotationUrl = "http://ns.adobe.com/digitaleditions/annotations";
        private const string c_xhtmlPrefix = "xhtml";
        private const string c_digitalEditionsPrefix = "de";
        private const string c_dublinCorePrefix = "dc";

        private static readonly XNamespace s_dpNamespace;
        private static readonly XNamespace s_dcNamespace;
        private static readonly XNamespace s_deNamespace;
        private static readonly XNamespace s_annotNamespace;
        #endregion Fields

        #region Properties
        /// <summary>
        /// URL for XHTML namespace
        /// </summary>
        public static string XhtmlUrl { get { return c_xhtmlUrl; } }

        /// <summary>
        /// Prefix for XHTML namespace
        /// </summary>
        public static string XhtmlPrefix { get { return c_xhtmlPrefix; } }

        /// <summary>
        /// Namespace for the Lanvovex DRM XML
        /// </summary>
        public static XNamespace DigitalPublishingNamespace { get { return s_dpNamespace; } }
 
        /// <summary>
        /// URL for Lanvovex DRM namespace
        /// </summary>
        public static string DigitalPublishingUrl { get { return c_digitalPublishingUrl; } }

        /// <summary>
        /// Namespace for the Dublin Core XML
        /// </summary>
        public static XNamespace DublinCoreNamespace { get { return s_dcNamespace; } }

        /// <summary>
        /// URL for Dublin Core namespace
        /// </summary>
        public static string DublinCoreUrl { get { return c_dublinCoreUrl; } }

        /// <summary>
        /// Prefix for Dublin Core namespace
        /// </summary>
        public static string DublinCorePrefix { get { return c_dublinCorePrefix; } }


        /// <summary>
        /// Namespace for the Lanvovex DRM XML
        /// </summary>
        public static XNamespace DigitalEditionsNamespace { get { return s_deNamespace; } }

        /// <summary>
        /// URL for Lanvovex DRM namespace
        /// </summary>
        public static string DigitalEditionsUrl { get { return c_digitalEditionsUrl; } }

        /// <summary>
        /// XML prefix Lanvovex DRM namespace
        /// </summary>
        public static string DigitalEditionsPrefix { get { return c_digitalEditionsPrefix; } }

        /// <summary>
        /// Namepace for the Lanvovex annotations
        /// </summary>
        public static XNamespace AnnotationsNamespace { get { return s_annotNamespace; } }

        /// <summary>
        /// URL for Lanvovex annotations namespace
        /// </summary>
        public static string AnnotationsUrl { get { return c_annotationUrl; } }
        #endregion Properties

        #region Constructors
        /// <summary>
        /// Static constructor used to create <see cref="XNamespace"/> items from strings
        /// </summary>
        static DocumentXmlNamespaces()
        {
            s_dpNamespace = c_digitalPublishingUrl;
            s_deNamespace = c_digitalEditionsUrl;
            s_dcNamespace = c_dublinCoreUrl;
            s_annotNamespace = c_annotationUrl;
        }
        #endregion Constructors
    }
}
