/*
 * A Thumb that counts every tested point as a hit, reporting the point shifted 20 units left and
 * 20 units up.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace TormeRa.Controls
{
	public class SelectionThumb : Thumb
	{
		protected override HitTestResult HitTestCore(PointHitTestParameters hitTestParameters)
		{
			Point point = new Point(hitTestParameters.HitPoint.X - 20.0, hitTestParameters.HitPoint.Y - 20.0);
			return new PointHitTestResult(this, point);
		}
	}
}
