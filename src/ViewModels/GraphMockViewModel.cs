/*
 * Builds a fixed list of drive entries from an embedded Graph API JSON response and exposes it as
 * a bindable property. The constructor parses the JSON and turns each element of its "value" array
 * into a GraphApiDriveEntry through FromJsonItem. It then assigns the whole list to DirEntries,
 * whose setter raises PropertyChanged. GraphApiDriveEntry holds the parsed fields and formats them
 * for display as a summary, a size label and a one-line description.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Net.Http;

namespace TormeRa.ViewModels
{
    public class GraphMockViewModel : INotifyPropertyChanged
    {
        private const string jsonStr = "{ \"@odata.context\": \"https://graph.microsoft.com/v1.0/$metadata#users('jdoe%40example.example')/drive/items('01QCX4SUOCCVONLOJ22RALHOXI35HTK5ST')/children(id,name,size,file,folder,createdDateTime,lastModifiedDateTime)\", \"value\": [ { \"@odata.etag\": \"\\\"{6A8CD7C9-5155-41E0-A3D4-CFD503B7F9C8},1\\\"\", \"createdDateTime\": \"2016-02-04T00:22:37Z\", \"folder\": { \"childCount\": 1 }, \"id\": \"01QCX4SUOJ26GGUVKR4BA2HVGP2UB3P6OI\", \"lastModifiedDateTime\": \"2016-02-04T00:30:04Z\", \"name\": \"AnotherDir\", \"size\": 0 }, { \"@odata.etag\": \"\\\"{20AEE8E7-081E-48D1-9DB9-C6F3FADDD57C},1\\\"\", \"createdDateTime\": \"2016-02-03T14:36:24Z\", \"file\": {}, \"id\": \"01QCX4SUPH5CXCAHQI2FEJ3OOG6P5N3VL4\", \"lastModifiedDateTime\": \"2016-02-03T14:36:24Z\", \"name\": \"ArtOfPeaceAndRelaxation.pdf\", \"size\": 3541307 }, { \"@odata.etag\": \"\\\"{461B4568-B02B-4435-B809-769A875D58A6},1\\\"\", \"createdDateTime\": \"2016-02-03T20:11:36Z\", \"file\": {}, \"id\": \"01QCX4SULIIUNUMK5QGVCLQCLWTKDV2WFG\", \"lastModifiedDateTime\": \"2016-02-03T20:11:36Z\", \"name\": \"Dummy.docx\", \"size\": 11553 }, { \"@odata.etag\": \"\\\"{13A69BDF-5665-49C5-873D-4CCDDABE396F},1\\\"\", \"createdDateTime\": \"2016-02-04T00:27:10Z\", \"file\": {}, \"id\": \"01QCX4SUO7TOTBGZKWYVEYOPKMZXNL4OLP\", \"lastModifiedDateTime\": \"2016-02-04T00:27:10Z\", \"name\": \"Jane.Doe - Thinking.in.LINQ.Harnessing.the.Power.of.Functional.Programming.in.NET.Applications.epub\", \"size\": 4210730 }, { \"@odata.etag\": \"\\\"{8E9BE679-E99C-406E-9061-EEE2F20B2BAF},1\\\"\", \"createdDateTime\": \"2016-02-03T20:09:51Z\", \"file\": {}, \"id\": \"01QCX4SULZ42NY5HHJNZAJAYPO4LZAWK5P\", \"lastModifiedDateTime\": \"2016-02-03T20:09:51Z\", \"name\": \"textFile.txt\", \"size\": 99 } ]}";

        /// <summary>
        /// List of the drive contents
        /// </summary>
        private List<GraphApiDriveEntry> dirEntries = new List<GraphApiDriveEntry>();
        /// <summary>
        /// List of the drive contents
        /// </summary>
        public List<GraphApiDriveEntry> DirEntries { get { return dirEntries; } set { dirEntries = value; OnPropertyChanged("DirEntries"); } }

        /// <summary>
        /// Specifies whether the window is busy fetching data
        /// </summary>
        public bool IsLoading { get; set; }

        /// <summary>
        /// Starts as an empty delegate so OnPropertyChanged can invoke it without a null check,
        /// even when DirEntries is set in the constructor before any handler subscribes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = (a, b) => { };

        public GraphMockViewModel()
        {
            InitGraphMockData();
        }

        private void InitGraphMockData()
        {
            log.Debug("GraphMockViewModel instantiation");

            var dirs = new List<GraphApiDriveEntry>();
            // Typed as dynamic so that "value" and each item's members are resolved at runtime
            // against the parsed JObject.
            dynamic json = JObject.Parse(jsonStr);
            foreach (var j in json.value)
                dirs.Add(GraphApiDriveEntry.FromJsonItem(j));

            // Assigning through the property rather than the field raises a single "DirEntries"
            // notification for the complete list.
            this.DirEntries = dirs;
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Being static, this is initialized before any constructor runs, so InitGraphMockData can
        /// log through it even though it is declared last.
        /// </summary>
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
    }

    /// <summary>
    /// See https://graph.microsoft.io/en-us/docs/api-reference/v1.0/resources/driveitem
    /// </summary>
    public class GraphApiDriveEntry
    {
        public string Name { get; set; }
        public string Id { get; set; }
        public long Size { get; set; }
        public bool IsFolder { get; set; }
        public int FolderChildCount { get; set; }
        public DateTime? CreatedDateTime { get; set; }
        public DateTime? ModifiedDateTime { get; set; }

        /// <summary>
        /// If only the modified time is present, the text begins with a space, and if neither time
        /// is present it is empty. Dates use the current culture's formatting.
        /// </summary>
        public string Summary { get { return string.Format("{0}{1}",
                (CreatedDateTime.HasValue ? "Created: " + CreatedDateTime.Value : string.Empty),
                (ModifiedDateTime.HasValue ? " Modified: " + ModifiedDateTime.Value : string.Empty)); } }

        /// <summary>
        /// Example: a Size of 1536 is below 1024 * 1024, so 1536 / 1024f = 1.5 formats as "1.5
        /// KiB". A Size of 3,000,000 gives about 2.861, shown as "2.86 MiB".
        /// </summary>
        public string DisplaySize { get {
                // The folder label is chosen only when Size is 0, so a folder that reports a
                // nonzero size is shown by its size.
                if (Size == 0)
                {
                    if (IsFolder)
                        return "Folder - " + FolderChildCount + " item" + (FolderChildCount == 1 ? "" : "s");
                    return "---";
                }
                if (Size < 1024)
                    return Size + " bytes";
                if (Size < 1024 * 1024)
                    return (Size / 1024f).ToString("#####.0#") + " KiB";
                return (Size / (1024f * 1024f)).ToString("#####.0#") + " MiB";
        } }



        /// <summary>
        /// Converts from a Json representation of a drive item to a new instance of GraphApiDriveEntry
        /// </summary>
        /// <param name="json">The json object (may also be called ExpandoObject)</param>
        /// <returns>A new instance of <see cref="GraphApiDriveEntry"/></returns>
        public static GraphApiDriveEntry FromJsonItem(dynamic json)
        {
            // Size and the two timestamps rely on dynamic conversion from the JSON values.
            // IsFolder and FolderChildCount depend only on whether a "folder" object is present,
            // and the count falls back to 0 when it is absent.
            return new GraphApiDriveEntry()
            {
                Name = json.name,
                Id = json.id,
                Size = json.size,
                CreatedDateTime = json.createdDateTime,
                ModifiedDateTime = json.lastModifiedDateTime,
                IsFolder = json.folder != null ? true : false,
                FolderChildCount = json.folder != null ? json.folder.childCount : 0
            };
        }

        public override string ToString()
        {
            // Unlike DisplaySize, the size here is always given in KiB with default float
            // formatting, and a missing date is shown as "??".
            return string.Format("{0} - {1} - {2} - {3}{4}KiB - Created:{5} Modified:{6}",
                Name, Id, IsFolder ? "Folder" : "File", IsFolder ? FolderChildCount + " items - " : "", (Size / 1024f).ToString(), CreatedDateTime.HasValue ? CreatedDateTime.Value.ToString() : "??", ModifiedDateTime.HasValue ? ModifiedDateTime.Value.ToString() : "??");
        }
    }
}
