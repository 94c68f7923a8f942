/*
 * Fetches ACSM documents over HTTP and stores them for fulfillment. Download reads the text,
 * parses the XML once for the resource id and once for the metadata identifier, and returns both
 * with the raw content. SaveAcsmToTemporaryFolder writes that content under the temp folder
 * without overwriting an existing file. Both lookups match element local names only, so any XML
 * namespace is accepted.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.IO;


namespace TormeRa.Infractructure.ExternalActivation
{
    public static class AcsmService
    {
        /// <summary>
        /// One client shared by all downloads rather than one per call.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();

        public static async Task<Tuple<string, string, string>> Download(string url)
        {
            // GetStringAsync throws HttpRequestException for non-success status codes, so a failed
            // download reaches the caller as an exception.
            string content = await _httpClient.GetStringAsync(url);
            var resourceId = GetResourceId(content);
            var identifier = GetIdentifier(content);
            // The tuple holds the resource id, the identifier and the raw content. Either id is
            // null when its element is missing.
            return Tuple.Create(resourceId, identifier, content);
        }

        public static string SaveAcsmToTemporaryFolder(string fileName, string acsmContent)
        {
            // Computes a full file name
            string temporaryFolder = Path.GetTempPath();
            // fileName is placed directly under the temp folder.
            fileName = Path.Combine(temporaryFolder, fileName);

            // If the file exists, a new name must be created
            if (File.Exists(fileName))
            {
                // For example, if "book.acsm" and "book(1).acsm" both exist, the loop tries
                // "book(1).acsm" and then settles on "book(2).acsm". Suffixed names always end in
                // ".acsm", whatever extension fileName had.
                int fileIndex = 1;
                string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);
                string fileNamePrefix = Path.Combine(temporaryFolder, fileNameWithoutExtension);
                do
                {
                    fileName = fileNamePrefix + "(" + fileIndex + ").acsm";
                    fileIndex++;
                }
                while (File.Exists(fileName));
            }

            // Saves the content
            File.WriteAllText(fileName, acsmContent);

            return fileName;
        }

        private static XDocument ParseXml(string content)
        {
            // DTDs are skipped, no external resources are resolved, and whitespace-only nodes are
            // dropped while reading.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null, IgnoreWhitespace = true };
            using (var stringReader = new StringReader(content))
            using (var reader = XmlReader.Create(stringReader, settings))
            {
                return XDocument.Load(reader);
            }
        }

        private static string GetResourceId(string content)
        {
            string resourceId = null;

            XDocument doc = ParseXml(content);
            // Looks only at direct children of the root and then at their "resource" children.
            // When several match, the last one wins; with none, the result is null.
            foreach (var element in doc.Root.Elements())
            {
                if (element.Name.LocalName == "resourceItemInfo")
                {
                    foreach (var elementChild in element.Elements())
                    {
                        if (elementChild.Name.LocalName == "resource")
                        {
                            resourceId = elementChild.Value;
                        }
                    }
                }
            }

            return resourceId;
        }

        private static string GetIdentifier(string content)
        {
            string identifier = null;

            XDocument doc = ParseXml(content);
            // Follows resourceItemInfo, then metadata, then identifier below the root. The last
            // match wins, and null means none was found.
            foreach (var element in doc.Root.Elements())
            {
                if (element.Name.LocalName == "resourceItemInfo")
                {
                    foreach (var elementChild in element.Elements())
                    {
                        if (elementChild.Name.LocalName == "metadata")
                        {
                            foreach (var resource in elementChild.Elements())
                            {
                                if (resource.Name.LocalName == "identifier")
                                {
                                    identifier = resource.Value;
                                }
                            }
                        }
                    }
                }
            }

            return identifier;
        }
    }
}
