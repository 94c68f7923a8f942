/*
 * Defines the analytics event shapes. The flat ForDatabase classes are stored by SQLite as rows,
 * and the nested classes built from them for upload group the event details under a properties
 * object. Every event class derives from a base that supplies an auto-increment database key kept
 * out of the JSON.
 */
using Newtonsoft.Json;
using SQLite.Net.Attributes;

namespace TormeRa.Infractructure
{
    public class LanvovexEventBase
    {
        /// <summary>
        /// The key identifies a row when it is deleted after upload, and JsonIgnore keeps it out of
        /// the sent payload.
        /// </summary>
        [JsonIgnore]
        [PrimaryKey, AutoIncrement]
        public int IdDatabase { get; set; }
    }

    public class LanvovexEventSearch : LanvovexEventBase
    {
        /// <summary>
        /// Copies the shared fields and moves the search-specific ones into properties. The upload
        /// object keeps the default key 0, which JsonIgnore hides.
        /// </summary>
        public LanvovexEventSearch(LanvovexEventSearchForDatabase lanvovexEventSearchForDatabase)
        {
            action = lanvovexEventSearchForDatabase.action;
            category = lanvovexEventSearchForDatabase.category;
            timestamp = lanvovexEventSearchForDatabase.timestamp;
            properties = new ElredorEventSearchProperties
            {
                bookid = lanvovexEventSearchForDatabase.bookid,
                duration = lanvovexEventSearchForDatabase.duration,
                keyword = lanvovexEventSearchForDatabase.keyword,
                matchesCount = lanvovexEventSearchForDatabase.matchesCount
            };
        }

        public string action { get; set; }
        public string category { get; set; }
        /// <summary>
        /// Holds the epoch value, cast to int when the event is created.
        /// </summary>
        public int timestamp { get; set; }
        public ElredorEventSearchProperties properties { get; set; }
    }

    /// <summary>
    /// The row stored in SQLite; a LanvovexEventSearch is built from it only when sending.
    /// </summary>
    public class LanvovexEventSearchForDatabase : LanvovexEventBase
    {
        public string action { get; set; }
        public string category { get; set; }
        public int timestamp { get; set; }
        public int bookid { get; set; }
        public string duration { get; set; }
        public string keyword { get; set; }
        public int matchesCount { get; set; }
    }

    public class LanvovexEventCopy : LanvovexEventBase
    {
        /// <summary>
        /// Mirrors the search constructor: shared fields are copied and the page details move into
        /// properties.
        /// </summary>
        public LanvovexEventCopy(LanvovexEventCopyForDatabase lanvovexEventCopyForDatabase)
        {
            action = lanvovexEventCopyForDatabase.action;
            category = lanvovexEventCopyForDatabase.category;
            timestamp = lanvovexEventCopyForDatabase.timestamp;
            properties = new ElredorEventCopyProperties
            {
                bookid = lanvovexEventCopyForDatabase.bookid,
                logicalPage = lanvovexEventCopyForDatabase.logicalPage,
                pageName = lanvovexEventCopyForDatabase.pageName,
                pagesAllowed = lanvovexEventCopyForDatabase.pagesAllowed,
                pagesActioned = lanvovexEventCopyForDatabase.pagesActioned
            };
        }

        public string action { get; set; }
        public string category { get; set; }
        public int timestamp { get; set; }
        public ElredorEventCopyProperties properties { get; set; }
    }

    /// <summary>
    /// AddCopyEvent sets pagesActioned to 1 and pagesAllowed to 2.
    /// </summary>
    public class LanvovexEventCopyForDatabase : LanvovexEventBase
    {
        public string action { get; set; }
        public string category { get; set; }
        public int timestamp { get; set; }
        public int bookid { get; set; }
        public int logicalPage { get; set; }
        public string pageName { get; set; }
        public int pagesActioned { get; set; }
        public int pagesAllowed { get; set; }
    }

    /// <summary>
    /// Serialized under properties in the uploaded search event, with the lowercase property names
    /// as the JSON keys.
    /// </summary>
    public class ElredorEventSearchProperties
    {
        public int bookid { get; set; }
        public string duration { get; set; }
        public string keyword { get; set; }
        public int matchesCount { get; set; }
    }

    /// <summary>
    /// Serialized under properties in the uploaded copy event.
    /// </summary>
    public class ElredorEventCopyProperties
    {
        public int bookid { get; set; }
        public int logicalPage { get; set; }
        public string pageName { get; set; }
        public int pagesActioned { get; set; }
        public int pagesAllowed { get; set; }
    }
}
