using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace TormeRa.ViewModels
{
    /// <summary>
    /// This GraphNoteInfo class is used to return the relevant information from the graph API qhen querying for notes
    /// </summary>    
    public class GraphNoteInfo
    {
        public string section { get; set; }
        public string pagename { get; set; }
        public string excerpt { get; set; }
        public string notetext { get; set; }
        public string citelink { get; set; }

        public override string ToString()
        {
            return string.Format("NoteInfo: /{0}/{1}\r\n{2}{3}{4}",
                section,
                pagename,
                string.IsNullOrWhiteSpace(excerpt) ? string.Empty : "\r\n    " + excerpt,
                string.IsNullOrWhiteSpace(notetext) ? string.Empty : "\r\n'" + notetext + "'",
                string.IsNullOrWhiteSpace(citelink) ? string.Empty : "\r\n- Cite: " + citelink
                );
        }
    }

    /// <summary>
    /// This class is used to hold the authentication result, which tells us whether we're logged into Graph and who the current user is
    /// </summary>
    public class GraphAuthResult
    {
        public DateTimeOffset Expires { get; set; }
        public string Username { get; set; }
        public string GivenName { get; set; }
        public string FamilyName { get; set; }
        public string UniqueId { get; set; }

        public override string ToString()
        {
            return string.Format("{0} - {1} {2} - {3} - expires {4}",
                Username, GivenName, FamilyName, UniqueId, Expires);
        }
    }
}
