/*
 * Makes two ordinary buttons act as an either-or choice, giving the chosen one a light gray
 * background and the other no brush.
 */
using System.Windows.Controls;
using System.Windows.Media;

namespace TormeRa.Controls
{
	public class RadioButtonPair
	{
		private readonly Button m_firstButton;
		private readonly Button m_secondButton;
		private bool m_isFirstButtonOn;

		private static readonly SolidColorBrush s_selectedBackground = Brushes.LightGray;
		private static readonly SolidColorBrush s_unselectedBackground = null;

		public bool IsFirstButtonOn
		{
			get
			{
				return m_isFirstButtonOn;
			}
			// Repaints both buttons on every set, even when the value is unchanged. The
			// constructor goes through this setter, so the initial choice is painted straight
			// away.
			set
			{
				m_isFirstButtonOn = value;
				if (m_isFirstButtonOn)
				{
					m_firstButton.Background = s_selectedBackground;
					m_secondButton.Background = s_unselectedBackground;
				}
				else
				{
					m_firstButton.Background = s_unselectedBackground;
					m_secondButton.Background = s_selectedBackground;
				}
			}
		}

		public RadioButtonPair(Button firstButton, Button secondButton, bool isFirstButtonOn)
		{
			m_firstButton = firstButton;
			m_secondButton = secondButton;
			IsFirstButtonOn = isFirstButtonOn;
		}
	}
}
