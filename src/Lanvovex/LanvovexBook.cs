using System;
using Newtonsoft.Json;

namespace TormeRa.Lanvovex
{
    /// <summary>
    /// A book of the account's cloud bookshelf, as the web service gives it.
    /// </summary>
    public class LanvovexBook
    {
        public int id { get; set; }
        public string resourceid { get; set; }
        public string isbn { get; set; }
        public string title { get; set; }
        public string subtitle { get; set; }
        public string creator { get; set; }
        public string publisher { get; set; }
        public string description { get; set; }
        public string format { get; set; }
        public string year { get; set; }
        public DateTime? bookexpiry { get; set; }

        [JsonIgnore]
        public bool IsPdf => "pdf".Equals(format, StringComparison.InvariantCultureIgnoreCase);
    }
}
