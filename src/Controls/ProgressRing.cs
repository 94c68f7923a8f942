/*
 * Circular progress indicator built on ProgressBar, so Minimum, Maximum and Value come from the
 * base control. It adds a legend with its own brush and font size, a stroke thickness, and two
 * brushes for the full ring and the progress arc. All of these are dependency properties that a
 * template can bind to, and ProgressToAngleConverter turns the value into an arc angle.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TormeRa.Controls
{
	public class ProgressRing : ProgressBar
	{
		public static readonly DependencyProperty LegendProperty;

		public static readonly DependencyProperty LegendForegroundProperty;

		public static readonly DependencyProperty LegendFontSizeProperty;

		public static readonly DependencyProperty StrokeThicknessProperty;

		public static readonly DependencyProperty RingStrokeProperty;

		public static readonly DependencyProperty ArcStrokeProperty;

		/// <summary>
		/// Typed as object, so any value can be assigned; the default is the literal text "Legend".
		/// </summary>
		public object Legend
		{
			get
			{
				return GetValue(LegendProperty);
			}
			set
			{
				SetValue(LegendProperty, value);
			}
		}

		public Brush LegendForeground
		{
			get
			{
				return (Brush)GetValue(LegendForegroundProperty);
			}
			set
			{
				SetValue(LegendForegroundProperty, value);
			}
		}

		public double LegendFontSize
		{
			get
			{
				return (double)GetValue(LegendFontSizeProperty);
			}
			set
			{
				SetValue(LegendFontSizeProperty, value);
			}
		}

		public double StrokeThickness
		{
			get
			{
				return (double)GetValue(StrokeThicknessProperty);
			}
			set
			{
				SetValue(StrokeThicknessProperty, value);
			}
		}

		public Brush RingStroke
		{
			get
			{
				return (Brush)GetValue(RingStrokeProperty);
			}
			set
			{
				SetValue(RingStrokeProperty, value);
			}
		}

		public Brush ArcStroke
		{
			get
			{
				return (Brush)GetValue(ArcStrokeProperty);
			}
			set
			{
				SetValue(ArcStrokeProperty, value);
			}
		}

		/// <summary>
		/// The defaults are white legend text at size 9, a stroke thickness of 4, a black ring and
		/// a white arc. Each brush default is a single instance, shared by every ring that leaves
		/// that property unset.
		/// </summary>
		static ProgressRing()
		{
			ProgressRing.LegendProperty = DependencyProperty.Register("Legend", typeof(object), typeof(ProgressRing), new UIPropertyMetadata("Legend"));
			ProgressRing.LegendForegroundProperty = DependencyProperty.Register("LegendForeground", typeof(Brush), typeof(ProgressRing), new UIPropertyMetadata(new SolidColorBrush(Colors.White)));
			ProgressRing.LegendFontSizeProperty = DependencyProperty.Register("LegendFontSize", typeof(double), typeof(ProgressRing), new UIPropertyMetadata(9.0));
			ProgressRing.StrokeThicknessProperty = DependencyProperty.Register("StrokeThickness", typeof(double), typeof(ProgressRing), new UIPropertyMetadata(4.0));
			ProgressRing.RingStrokeProperty = DependencyProperty.Register("RingStroke", typeof(Brush), typeof(ProgressRing), new UIPropertyMetadata(new SolidColorBrush(Colors.Black)));
			ProgressRing.ArcStrokeProperty = DependencyProperty.Register("ArcStroke", typeof(Brush), typeof(ProgressRing), new UIPropertyMetadata(new SolidColorBrush(Colors.White)));
			// Overriding the default style key makes WPF look for a style keyed by ProgressRing,
			// instead of using the ProgressBar style.
			FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(ProgressRing), new FrameworkPropertyMetadata(typeof(ProgressRing)));
		}
	}
}
