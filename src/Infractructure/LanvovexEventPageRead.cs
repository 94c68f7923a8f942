/*
 * Page-read analytics row, stored in SQLite and uploaded as stored; JsonIgnore keeps queueTime
 * local.
 */
using System;
using Newtonsoft.Json;

namespace TormeRa.Infractructure
{
    public class LanvovexEventPageRead : LanvovexEventBase
    {
        public int book { get; set; }

        public int page { get; set; }

        public int width { get; set; }

        public long timestamp { get; set; }

        [JsonIgnore]
        public DateTime queueTime { get; set; }
    }
}
