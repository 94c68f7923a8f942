/*
 * Orders PDF annotations by page number, parsing each Page text as an integer with invariant
 * culture rules.
 */
using System;
using System.Globalization;
using TormeRa.DocumentDescription;
using TormeRa.ViewModels;

namespace TormeRa.Infractructure
{
    public class AnnotationPDFLocationComparer : System.Collections.Generic.IComparer<Annotation>
    {
        private readonly ViewModelDoc _viewModelDoc;

        public AnnotationPDFLocationComparer(ViewModelDoc viewModelDoc)
        {
            _viewModelDoc = viewModelDoc;
        }
       
        public int Compare(Annotation x, Annotation y)
        {
            var startX = 0;
            var startY = 0;

            try
            {
                // TryParse leaves the value at 0 when Page is null or not a whole number. For
                // example, "12a" gives 0, so such annotations sort before page 1.
                int.TryParse(x.Page, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out startX);
                int.TryParse(y.Page, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out startY);
            }
            catch (Exception)
            { }

            return startX.CompareTo(startY);
        }
    }
}
