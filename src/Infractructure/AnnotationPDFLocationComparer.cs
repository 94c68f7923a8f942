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
                startX = int.Parse(x.Page, NumberFormatInfo.InvariantInfo);
                startY = int.Parse(y.Page, NumberFormatInfo.InvariantInfo);
            }
            catch (Exception)
            { }

            return startX.CompareTo(startY);
        }
    }
}
