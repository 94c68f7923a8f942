/*
 * Orders annotations by date, treating an annotation with no date as earlier than any dated one;
 * two undated annotations compare equal.
 */
using System;
using System.Collections.Generic;
using TormeRa.DocumentDescription;

namespace TormeRa.Infractructure
{
    public class AnnotationDateComparer : IComparer<Annotation>
    {
        public int Compare(Annotation x, Annotation y)
        {
            if (!x.Date.HasValue)
                return !y.Date.HasValue ? 0 : -1;

            if (!y.Date.HasValue)
                return 1;

            return DateTime.Compare(x.Date.Value, y.Date.Value);
        }
    }
}
