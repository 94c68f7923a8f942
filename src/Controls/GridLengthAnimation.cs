/*
 * Animates a grid row or column size from the From to the To dependency property, producing pixel
 * GridLength values as the clock advances. WPF calls GetCurrentValue on each tick and
 * CreateInstanceCore when it needs a fresh copy.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace TormeRa.Controls
{
	public class GridLengthAnimation : AnimationTimeline
	{
		public static readonly DependencyProperty FromProperty;
		public static readonly DependencyProperty ToProperty;

		public override Type TargetPropertyType
		{
			get
			{
				return typeof(GridLength);
			}
		}

		public GridLength From
		{
			get
			{
				return (GridLength)GetValue(GridLengthAnimation.FromProperty);
			}
			set
			{
				SetValue(GridLengthAnimation.FromProperty, value);
			}
		}

		public GridLength To
		{
			get
			{
				return (GridLength)GetValue(GridLengthAnimation.ToProperty);
			}
			set
			{
				SetValue(GridLengthAnimation.ToProperty, value);
			}
		}

		static GridLengthAnimation()
		{
			GridLengthAnimation.FromProperty = DependencyProperty.Register("From", typeof(GridLength), typeof(GridLengthAnimation));
			GridLengthAnimation.ToProperty = DependencyProperty.Register("To", typeof(GridLength), typeof(GridLengthAnimation));
		}

		protected override Freezable CreateInstanceCore()
		{
			return new GridLengthAnimation();
		}

		/// <summary>
		/// Both branches compute the same straight line from From to To and ignore the default
		/// origin and destination values. For example, From 200 and To 50 at progress 0.25 gives
		/// 0.75 × 150 + 50 = 162.5. Only the numeric Value of each length is used, and the result
		/// is always in pixel units.
		/// </summary>
		public override object GetCurrentValue(object defaultOriginValue, object defaultDestinationValue, AnimationClock animationClock)
		{
			double fromValue = ((GridLength)GetValue(GridLengthAnimation.FromProperty)).Value;
			double toValue = ((GridLength)GetValue(GridLengthAnimation.ToProperty)).Value;
			if (fromValue > toValue)
			{
				return new GridLength((1.0 - animationClock.CurrentProgress.Value) * (fromValue - toValue) + toValue, GridUnitType.Pixel);
			}
			return new GridLength(animationClock.CurrentProgress.Value * (toValue - fromValue) + fromValue, GridUnitType.Pixel);
		}
	}
}
