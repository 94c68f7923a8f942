using System;
using System.Globalization;

namespace TormeRa.Converters
{
    /// <summary>
    /// Writes a date as a Harvard reference gives the date of access: day, month name and year
    /// ("18 December 2026") in the culture passed. Anything but a date gives an empty string.
    /// </summary>
    public class DateToReferenceHarvardDescriptionConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is DateTime ? ((DateTime)value).ToString("d MMMM yyyy", culture) : string.Empty;
        }
    }
}
