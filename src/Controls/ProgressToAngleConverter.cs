/*
 * Turns a progress value and its ring into the arc angle, in degrees.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace TormeRa.Controls
{
	public class ProgressToAngleConverter : IMultiValueConverter
	{
		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			double progress = (double)values[0];
			ProgressRing progressRing = values[1] as ProgressRing;
			// Expects the value first and the ring second. For example, value 50 with a range of 0
			// to 100 gives 179.9995, and a full value stays just under 360.
			return 359.99899999999997 * ((progress - progressRing.Minimum) / (progressRing.Maximum - progressRing.Minimum));
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
