using System;
using System.Windows;

namespace TormeRa.DocumentDescription
{
    public class PDFServerData
    {
        /// <summary>
        /// Page number (0-based).
        /// </summary>
        public int Page { get; private set; }
        /// <summary>
        /// This page width.
        /// </summary>
        public double Width { get; private set; }
        /// <summary>
        /// This page height.
        /// </summary>
        public double Height { get; private set; }
        /// <summary>
        /// Is the hit point a bookmark on the page
        /// </summary>
        public bool IsPageBookmark { get; private set; }
        /// <summary>
        /// The search result point that was hit.
        /// </summary>
        public Point FirstSelectionHitPoint { get; private set; }
        /// <summary>
        /// The search result point that was hit.
        /// </summary>
        public Point LastSelectionHitPoint { get; private set; }
        public bool IsDrew { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public PDFServerData(string surfaceInfo)
        {
            string[] surfaceInfoArray = surfaceInfo.Split(';');
            Page = int.Parse(surfaceInfoArray[1], System.Globalization.CultureInfo.InvariantCulture);
            Width = (string.IsNullOrEmpty(surfaceInfoArray[2]) == true) ? 0 : double.Parse(surfaceInfoArray[2], System.Globalization.CultureInfo.InvariantCulture);
            Height = (string.IsNullOrEmpty(surfaceInfoArray[3]) == true) ? 0 : double.Parse(surfaceInfoArray[3], System.Globalization.CultureInfo.InvariantCulture);
            // Only Bookmark have only page infos.
            IsPageBookmark = surfaceInfoArray.Length < 5;

            // Only search result have selections infos.
            if((surfaceInfoArray.Length > 5) || ((surfaceInfoArray.Length == 5) && !(string.IsNullOrEmpty(surfaceInfoArray[4]))))
            {
                string[] firstRectangle = surfaceInfoArray[4].Split(',');
                string[] lastRectangle = surfaceInfoArray[surfaceInfoArray.Length - 1].Split(',');
                FirstSelectionHitPoint = new Point((int.Parse(firstRectangle[0], System.Globalization.CultureInfo.InvariantCulture)), (int.Parse(firstRectangle[1], System.Globalization.CultureInfo.InvariantCulture) + int.Parse(firstRectangle[3], System.Globalization.CultureInfo.InvariantCulture) / 2));
                LastSelectionHitPoint = new Point((int.Parse(lastRectangle[0], System.Globalization.CultureInfo.InvariantCulture) + int.Parse(lastRectangle[2], System.Globalization.CultureInfo.InvariantCulture)), (int.Parse(lastRectangle[1], System.Globalization.CultureInfo.InvariantCulture) + int.Parse(lastRectangle[3], System.Globalization.CultureInfo.InvariantCulture) / 2));
            }
        }
    }
}
