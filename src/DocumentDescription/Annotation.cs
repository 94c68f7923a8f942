using TormeRa.Interop;
using System;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using TormeRa.Infractructure;
using TormeRa.ViewModels;

namespace TormeRa.DocumentDescription
{
    /// <summary>
    /// Represents an annotation plus its associated note
    /// </summary>
    public class Annotation : BindableBase, IDisposable
    {

        /// <summary>
        /// Base annotation constructor
        /// </summary>
        public Annotation(string lanvovexId, string colorFromServer, string startPos, string endPos, Range range, string excerpt, string note, string page, DateTime date)
        {
            LanvovexId = lanvovexId;
            HighlightColor = colorFromServer;
            Start = startPos;
            End = endPos;
            Excerpt = excerpt;
            CurrentRange = range;
            Content = note;
            Date = date;
            Page = page;
        }

        /// <summary>
        /// Construtor used when an annotation is created by the user
        /// </summary>
        public Annotation(string lanvovexId, string start, string end, string excerpt, Range range,  DateTime date, string page, string highlightColor, string surfaceInfo)
        {
            LanvovexId = lanvovexId;
            Date = DateTime.Now.ToUniversalTime();
            Start = start;
            End = end;
            Excerpt = excerpt;
            CurrentRange = range;
            Date = date;
            Page = page;
            HighlightColor = highlightColor;
            SurfaceInfo = surfaceInfo;
        }

        /// <summary>
        /// Note text value
        /// </summary>
        private string _content;

        /// <summary>
        /// LanvovexId of the current annotation, identifies it
        /// </summary>
        public string LanvovexId { get; }

        /// <summary>
        /// The annotation creation date, if known
        /// </summary>
        public DateTime? Date { get; set; }

        /// <summary>
        /// Annotation start position (string)
        /// </summary>
        public string Start { get; }

        /// <summary>
        /// If currently defined, the document position corresponding to the annotation start.
        /// </summary>
        public Location LocationStart { get; set; }

        /// <summary>
        /// Annotation end position (string)
        /// </summary>
        public string End { get; }

        /// <summary>
        ///  Annotation display text
        /// </summary>
        public string Excerpt { get; }

        /// <summary>
        /// Page number of the annotation as a string
        /// </summary>
        public string Page { get; }

        /// <summary>
        /// Note text
        /// </summary>
        public string Content
        {
            get
            {
                return _content;
            }
            set
            {
                SetProperty(ref _content,  value);
            }
        }

        /// <summary>
        /// The surface info of this annotation
        /// </summary>
        private string _surfaceInfo = String.Empty;

        /// <summary>
        /// The surface info of this annotation
        /// </summary>
        public string SurfaceInfo
        {
            get
            {
                return _surfaceInfo;
            }
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    _pdfServerData = new PDFServerData(value);
                    SetProperty(ref _surfaceInfo, RemoveDigits(value));
                }
            }
        }

        /// <summary>
        /// Private variable for surface info for pdf
        /// </summary>
        private PDFServerData _pdfServerData;

        /// <summary>
        /// A convenient class for manipulating surface information for PDF notes.
        /// </summary>
        public PDFServerData PDFServerData
        {
            get {
                if (_pdfServerData == null && !string.IsNullOrEmpty(SurfaceInfo))
                {
                    _pdfServerData = new PDFServerData(SurfaceInfo);
                }
                return _pdfServerData;
            }
        }

        /// <summary>
        /// A string representing the color of the highlight.
        /// </summary>
        public string HighlightColor { get; set; }

         /// <summary>
        /// Content modification date
        /// </summary>
        public DateTime? ContentDate { get; private set; }

        /// <summary>
        /// The range presenting this annotation
        /// </summary>
        public Range CurrentRange { get; set; }

        /// <summary>
        /// Return true if the range passed to the constructor was either null or empty,.
        /// </summary>
        public bool IsRangeEmpty
        {
            get { return CurrentRange == null || CurrentRange.Beginning == IntPtr.Zero || CurrentRange.End == IntPtr.Zero; }
        }

        /// <summary>
        /// Return the standard annotation type based on its name and excerpt, not its lanvovex type
        /// </summary>
        public AnnotationType Type
        {
            get
            {
                var annotationType = AnnotationType.Bookmark;
                if (Content?.ToLower() == "bookmark")
                {
                    annotationType = AnnotationType.Bookmark;
                }
                else if (!String.IsNullOrEmpty(Content))
                {
                    annotationType = AnnotationType.Note;
                }
                else if (!String.IsNullOrEmpty(Excerpt))
                {
                    annotationType = AnnotationType.Highlight;
                }

                return annotationType;
            }
        }

        /// <summary>
        /// Update the content of the current highlight.
        /// </summary>
        /// <param name="content">The new content.</param>
        public void UpdateContent(string content)
        {
            Content = content;
            ContentDate = DateTime.Now.ToUniversalTime();
        }

        /// <summary>
        /// Get page number from surface info
        /// </summary>
        public int GetPageNoFromSurfaceInfo()
        {
            var pageNo = -1;

            if (!string.IsNullOrEmpty(SurfaceInfo))
            {
                var fields = SurfaceInfo.Split(';');  // e.g. "20:3:0;1;9;43;260" 

                if (fields.Length > 1 && int.TryParse(fields[1], out pageNo))
                    // In the surface info, page numbers begin at index 0
                    pageNo = pageNo + 1;
            }

            return pageNo;
        }
          
        /// <summary>
        /// Retrieve a name for the annotation
        /// </summary>
        public string GetName(ViewModelDoc viewModelDoc)
        {
            if (!String.IsNullOrEmpty(Excerpt))
            {
                return Excerpt;
            }
            return "";
        }

        /// <summary>
        /// Given an IVIewModelDoc for a document, retrieve the corresponding page number for the annotation
        /// </summary>
        public string GetHumanReadablePageNumber(ViewModelDoc viewModelDoc)
        {
            double pageNumber = 0.0;
            if (!String.IsNullOrEmpty(Start))
            {
                pageNumber = viewModelDoc.GetPageNumberFromBookmark(Start);
            }
            else if (!String.IsNullOrEmpty(SurfaceInfo))
            {
                // For image and PDF document, we get the page number from the
                // second field of the surfaceInfo value
                var surfaceInfo = SurfaceInfo.Split(';');
                if (surfaceInfo.Length > 1)
                {
                    pageNumber = Double.Parse(surfaceInfo[1], CultureInfo.InvariantCulture);
                }
            }
            return viewModelDoc.GetPageName(pageNumber);
        }

        /// <summary>
        /// Dispose the current note
        /// </summary>
        public void Dispose()
        {
            CurrentRange?.Dispose();
        }

        /// <summary>
        /// Removes digits when os not needed
        /// </summary>
        private string RemoveDigits(string surface)
        {
            List<string> list = new List<string>();
            foreach (var item in surface.Split(';'))
            {
                double number = 0;
                list.Add(!item.Contains(',') && double.TryParse(item, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out number) ? ((int)number).ToString() : item);
            }
            return string.Join(";", list);
        }
    }
}
