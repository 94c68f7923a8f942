/*
 * Holds one note as a SQLite row: a database key and sync bookkeeping, next to lowercase fields
 * that describe the note, its book and its start and end positions as plain, Adobe and CFI
 * strings.
 */
using Newtonsoft.Json;
using SQLite.Net.Attributes;

namespace TormeRa.Infractructure
{
    public class LanvovexNote
    {
        /// <summary>
        /// Auto-incremented by SQLite, separate from both id and LocalId.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int IdDatabase { get; set; }

        public string LocalId { get; set; }

        public Lanvovex.SyncStatus SyncStatus { get; set; }

        public int id { get; set; }

        public string time { get; set; }

        public string noteType { get; set; }

        public string noteText { get; set; }

        public int book { get; set; }

        public string bookType { get; set; }

        public string page { get; set; }

        public string startPos { get; set; }

        public string startPosAdobe { get; set; }

        public string startPosCfi { get; set; }

        public string endPos { get; set; }

        public string endPosAdobe { get; set; }

        public string endPosCfi { get; set; }

        public string excerpt { get; set; }

        public string colour { get; set; }

        public string version { get; set; }

        public string user { get; set; }

        public bool publicFlag { get; set; }

        public string sharingData { get; set; }

        public string emailTo { get; set; }

        public string shareWith { get; set; }

        /// <summary>
        /// Computed and left out of JSON. Only the exact text "pdf" marks a PDF book, so "PDF" does
        /// not.
        /// </summary>
        [JsonIgnore]
        public bool IsPdf => bookType == "pdf";
    }
}
