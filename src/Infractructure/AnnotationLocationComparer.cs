/*
 * Orders annotations by reading position, from the start of the book to its end. Each annotation's
 * start location is resolved from its bookmark when needed, and the native command executor does
 * the actual comparison.
 */
using System;
using TormeRa.DocumentDescription;
using TormeRa.Interop;
using TormeRa.ViewModels;

namespace TormeRa.Infractructure
{
    public class AnnotationLocationComparer : System.Collections.Generic.IComparer<Annotation>
    {
        private readonly ViewModelDoc _viewModelDoc;

        public AnnotationLocationComparer(ViewModelDoc viewModelDoc)
        {
            _viewModelDoc = viewModelDoc;
        }

        public int Compare(Annotation x, Annotation y)
        {
            // Order the annotations by Astraea location.
            // Ie. the same order as if the book was being read from beginning to end.

            var locationX = x.LocationStart;
            var locationY = y.LocationStart;

            // A missing location is resolved from the Start bookmark and stored back on the
            // annotation, so later comparisons in the same sort reuse it instead of querying the
            // document again.
            if (locationX == null && !string.IsNullOrEmpty(x.Start))
            {
                locationX = _viewModelDoc.GetLocationFromBookmark(x.Start);
                x.LocationStart = locationX;
            }
            if (locationY == null && !string.IsNullOrEmpty(y.Start))
            {
                locationY = _viewModelDoc.GetLocationFromBookmark(y.Start);
                y.LocationStart = locationY;
            }

            try
            {
                // Any exception from the native comparison makes the pair count as equal, so a
                // sort over these annotations does not abort.
                return NativeCommandExecutor.Instance.CompareLocations(locationX, locationY);
            }
            catch (Exception)
            {
                return 0;
            }
        }
    }
}
