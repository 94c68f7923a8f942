/*
 * Holds one citation for a book passage: the data given to the constructor, the page location and
 * the formatted reference and citation strings supplied later through SetOutputs. The formatted
 * strings carry marker constants for italic and link spans. The NoTag getters strip these markers,
 * while the WithHtmlTag getters HTML-encode the text and then turn the markers into <i> and <a>
 * elements through AddHtmlTags. The constructor keeps the raw title in OriginalTitle and stores in
 * Title a copy whose leading number is spelled out by TransformTitle, NumberToWords and
 * FirstLetterToUpper. IdDatabase and the derived getters are kept out of JSON, and the derived
 * getters are also kept out of the SQLite table.
 */
using TormeRa.Infractructure.References;
using Newtonsoft.Json;
using SQLite.Net.Attributes;
using System;
using System.Net;

namespace TormeRa.Infractructure.References
{
    /// <summary>
    /// Apart from the public setters of IdDatabase and HaveAuthors, state changes only through the
    /// constructor, SetLocations and SetOutputs, because every other property has a private setter.
    /// </summary>
    public class Reference
    {
        /// <summary>
        /// The four markers contain only letters and underscores, so WebUtility.HtmlEncode leaves
        /// them intact and AddHtmlTags can still find them after encoding.
        /// </summary>
        public const string ItalicStartTag = "START_ITALIC_LANVOVEX";
        public const string ItalicEndTag = "END_ITALIC_LANVOVEX";
        public const string LinkStartTag = "START_LINK_LANVOVEX";
        public const string LinkEndTag = "END_LINK_LANVOVEX";

        /// <summary>
        /// Lets the SQLite and JSON layers create an instance before they fill in its properties;
        /// objects built this way skip TransformTitle, so Title is used exactly as stored.
        /// </summary>
        public Reference() { }

        /// <summary>
        /// Constructor for dox authors references
        /// </summary>        
        /// <param name="lanvovexBookId"></param>
        /// <param name="referenceStyle"></param>
        /// <param name="authors"></param>
        /// <param name="title"></param>
        /// <param name="subtitle"></param>
        /// <param name="excerpt"></param>
        public Reference(int lanvovexBookId, ReferenceStyle referenceStyle, string authors, string yearPublished, string title, string subtitle, string excerpt, DateTime dateAccessed, string url)
        {
            LanvovexBookId = lanvovexBookId;

            ReferenceStyle = referenceStyle;
            Title = TransformTitle(title); // According to https://github.com/citation-style-language/documentation/issues/95
            // The untouched title stays available after Title has been rewritten.
            OriginalTitle = title;
            Subtitle = subtitle;
            Authors = authors;            
            YearPublished = yearPublished;

            Excerpt = excerpt;

            DateAccessed = dateAccessed;
            Url = url;
        }

        /// <summary>
        /// SQLite assigns this key on insert, and [JsonIgnore] keeps the local row id out of
        /// serialized references.
        /// </summary>
        [JsonIgnore]
        [SQLite.Net.Attributes.PrimaryKey, SQLite.Net.Attributes.AutoIncrement]
        public int IdDatabase { get; set; }

        public int LanvovexBookId { get; private set; }

        /// <summary>
        /// Up to now Harvard, Oscola and Default
        /// </summary>
        public ReferenceStyle ReferenceStyle { get; private set; }

        /// <summary>
        /// Page, PageName and the two location strings keep their defaults (0 and null) until
        /// SetLocations is called.
        /// </summary>
        public double Page { get; private set; }

        public string PageName { get; private set; }

        public string Title { get; private set; }

        public string OriginalTitle { get; private set; }

        public string Subtitle { get; private set; }

        /// <summary>
        /// Neither constructor sets this; callers assign it directly.
        /// </summary>
        public bool HaveAuthors { get; set; }
        public string Authors { get; private set; }

        /// <summary>
        /// Can't be a number because some books have years for instance "(all)".
        /// </summary>
        public string YearPublished { get; private set; }
               
        /// <summary>
        /// Excerpt for books with [Default] style
        /// </summary>
        public string Excerpt { get; private set; }

        /// <summary>
        /// Date the web site was last visted by the author
        /// </summary>
        public DateTime DateAccessed { get; private set; }

        /// <summary>
        /// The address of the web site. Only applicable to some references
        /// </summary>
        public string Url { get; private set; }

        /// <summary>
        /// Reference part to be displayed on Notes and Bracket popup
        /// </summary>
        public string ReferenceOutput { get; private set; }

        /// <summary>
        /// Citation part to be displayed on Notes and Bracket popup
        /// </summary>
        public string CitationOutput { get; private set; }

        public string LocationStart { get; private set; }

        public string LocationEnd { get; private set; }

        /// <summary>
        /// Version of the citation without the special tags for italic and link
        /// </summary>
        [Ignore]
        [JsonIgnore]
        public string CitationOutputNoTag
        {
            // Removes the italic and link markers and does no HTML encoding. CitationOutput must have
            // been set through SetOutputs, because Replace is called on it.
            get { return CitationOutput.Replace(ItalicStartTag, "").Replace(ItalicEndTag, "").Replace(LinkStartTag, "").Replace(LinkEndTag, ""); }
        }

        /// <summary>
        /// Version of the citation with the special tags for italic and link transform in HTML tags
        /// </summary>
        [Ignore]
        [JsonIgnore]
        public string CitationOutputWithHtmlTag
        {
            // Encoding comes first and tags are added afterwards, so a < or & in the citation is
            // escaped while the inserted <i> and <a> elements remain real markup.
            get { return AddHtmlTags(System.Net.WebUtility.HtmlEncode(CitationOutput)); }
        }

        /// <summary>
        /// Version of the reference without the special tags for italic and link
        /// </summary>
        [Ignore]
        [JsonIgnore]
        public string ReferenceOutputNoTag
        {
            // All four markers are stripped, so a link's address remains as plain text where the
            // link was.
            get { return ReferenceOutput.Replace(ItalicStartTag, "").Replace(ItalicEndTag, "").Replace(LinkStartTag, "").Replace(LinkEndTag, ""); }
        }

        /// <summary>
        /// Version of the reference with the special tags for italic and link transform in HTML tags
        /// </summary>
        [Ignore]
        [JsonIgnore]
        public string ReferenceOutputWithHtmlTag
        {
            get { return AddHtmlTags(WebUtility.HtmlEncode(ReferenceOutput)); }
        }
        
        /// <summary>
        /// Expects text that is already HTML-encoded. Each link's href is the text between its link
        /// start marker and the next link end marker, and that same text stays as the visible link
        /// text: "see " + LinkStartTag + "site/p" + LinkEndTag becomes see &lt;a
        /// href="site/p"&gt;site/p&lt;/a&gt;. The end marker must follow the start marker, or
        /// Substring gets a negative length and throws.
        /// </summary>
        private static string AddHtmlTags(string htmlContent)
        {
            while (htmlContent.Contains(LinkStartTag))
            {
                int start = htmlContent.IndexOf(LinkStartTag);
                int end = htmlContent.IndexOf(LinkEndTag);

                string fullLink = htmlContent.Substring(start + LinkStartTag.Length, end - (start + LinkStartTag.Length));

                htmlContent = htmlContent.Substring(0, start) + string.Format("<a href=\"{0}\">{0}</a>", fullLink) + htmlContent.Substring(end + LinkEndTag.Length);
            }

            // Italic markers are replaced everywhere, whether or not a link was found.
            htmlContent = htmlContent.Replace(ItalicStartTag, "<i>").Replace(ItalicEndTag, "</i>");
            return htmlContent;
        }

        #region Public Methods

        /// <summary>
        /// Stores the passage position as given, without validation.
        /// </summary>
        public void SetLocations(double page, string pageName, string locationStart, string locationEnd)
        {
            Page = page;
            PageName = pageName;
            LocationStart = locationStart;
            LocationEnd = locationEnd;
        }

        /// <summary>
        /// Supplies the marker-bearing strings read by the four derived getters; both stay null
        /// until this runs.
        /// </summary>
        public void SetOutputs(string reference, string citation)
        {
            ReferenceOutput = reference;
            CitationOutput = citation;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Convert a leading number of the title to words
        /// According to https://github.com/citation-style-language/documentation/issues/95
        /// </summary>
        private static string TransformTitle(string title)
        {
            // Only the first space-separated word is tested. "101 Dalmatians" becomes "One hundred
            // and one Dalmatians", while "Chapter 7" and "7th Heaven" are unchanged because
            // TryParse fails on "Chapter" and "7th".
            string newTitle = title;

            if (!string.IsNullOrEmpty(title))
            {
                string[] splitTitle = title.Split(' ');
                // Any exception raised during the conversion is swallowed, and the original title
                // is returned.
                try { 
                int titleNumber;

                // The default TryParse style accepts a leading sign, so "-2 Worlds" becomes "Minus
                // two Worlds".
                if (int.TryParse(splitTitle[0], out titleNumber))
                {

                    splitTitle[0] = FirstLetterToUpper(NumberToWords(titleNumber));
                    newTitle = string.Join(" ", splitTitle);
                }
                 }
                catch {
                }
            }

            return newTitle;
        }


        /// <summary>
        /// Number to words
        /// https://stackoverflow.com/questions/20156/is-there-an-easy-way-to-tell-c-sharp-to-convert-numbers-to-their-text-representation
        /// </summary>
        public static string NumberToWords(int number)
        {
            // Works from the largest group down. Millions, thousands and hundreds each recurse on
            // the quotient and keep the remainder, and the last two digits come from the tables.
            // For 1215: 1215/1000 = 1 gives "one thousand " and leaves 215; 215/100 = 2 gives "two
            // hundred " and leaves 15; "and " is added because words is not empty; unitsMap[15]
            // gives "fifteen".
            if (number == 0)
                return "zero";

            // A negative value recurses on its absolute value behind a "minus " prefix.
            if (number < 0)
                return "minus " + NumberToWords(Math.Abs(number));

            string words = "";

            if ((number / 1000000) > 0)
            {
                words += NumberToWords(number / 1000000) + " million ";
                number %= 1000000;
            }
            if ((number / 1000) > 0)
            {
                words += NumberToWords(number / 1000) + " thousand ";
                number %= 1000;
            }
            if ((number / 100) > 0)
            {
                words += NumberToWords(number / 100) + " hundred ";
                number %= 100;
            }
            if (number > 0)
            {
                // "and" is written only after a higher group, so 5 gives "five" but 105 gives "one
                // hundred and five".
                if (words != "")
                    words += "and ";

                var unitsMap = new[] { "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten", "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen" };
                var tensMap = new[] { "zero", "ten", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety" };

                // Below 20, the units table supplies the irregular words. From 20 up, the tens
                // word is joined to a nonzero units word by a hyphen, so 42 gives "forty-two" and
                // 40 gives "forty".
                if (number < 20)
                    words += unitsMap[number];
                else
                {
                    words += tensMap[number / 10];
                    if ((number % 10) > 0)
                        words += "-" + unitsMap[number % 10];
                }
            }
            return words.TrimEnd();
        }


        /// <summary>
        /// Convert the string to title case if needed
        /// https://stackoverflow.com/questions/3132791/capitalize-first-letter-of-words-in-a-string-some-properly
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string FirstLetterToUpper(string str)
        {
            // Only the first character changes case, so "one hundred" becomes "One hundred". Null
            // returns null, and an empty or one-character string is upper-cased whole.
            string titleCaseStr = null;
            if (str != null)
            {
                if (str.Length > 1)
                    titleCaseStr = Char.ToUpper(str[0]) + str.Substring(1);
                else
                    titleCaseStr = str.ToUpper();
            }
            return titleCaseStr;
        }

        #endregion
    }
}
