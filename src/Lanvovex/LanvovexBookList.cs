using System.Collections.Generic;

namespace TormeRa.Lanvovex
{
    /// <summary>
    /// The account's cloud bookshelf, as the web service gives it.
    /// </summary>
    public class LanvovexBookList
    {
        public int total { get; set; }
        public string username { get; set; }
        public string userid { get; set; }
        public List<LanvovexBook> books { get; set; }
    }
}
