/*
 * A Button that enters a TouchDown visual state as soon as a finger touches it. It returns to
 * Normal on a mouse button release or when focus leaves, which lets its template style touch
 * presses.
 */
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows;
using TormeRa.Controls;

namespace TormeRa.Controls
{
	[TemplateVisualState(Name = "TouchDownState", GroupName = "CommonStates")]
	public class TouchButton : Button
	{
		/// <summary>
		/// These are public fields, so the state names can be changed per instance.
		/// </summary>
		public string TouchDownState = "TouchDown";
		public string NormalState = "Normal";

		public TouchButton()
		{
		}

		protected override void OnPreviewTouchDown(TouchEventArgs e)
		{
			VisualStateManager.GoToState(this, this.TouchDownState, true);
			base.OnPreviewTouchDown(e);
		}

		protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
		{
			VisualStateManager.GoToState(this, this.NormalState, true);
			base.OnPreviewMouseUp(e);
		}

		protected override void OnLostFocus(RoutedEventArgs e)
		{
			VisualStateManager.GoToState(this, this.NormalState, true);
			base.OnLostFocus(e);
		}
	}
}
