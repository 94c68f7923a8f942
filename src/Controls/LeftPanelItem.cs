/*
 * Represents one selectable section of the side panel, tying its content to an optional header
 * button border and a shared title block. Subclasses decide how the content itself is shown or
 * hidden.
 */
using System.Windows.Controls;
using System.Windows.Media;
using TormeRa.Pages;

namespace TormeRa.Controls
{
	public abstract class LeftPanelItem
	{
		private bool m_isSelected;
		private const double c_leftPanelSelectedButtonThickness = 3.0;
		private readonly Border m_panelButtonBorder;
		private readonly TextBlock m_titleTextBlock;
		private readonly string m_titleResourceKey;
		private readonly SolidColorBrush m_buttonBorderBrush;

		protected abstract bool PanelContentVisibility
		{
			get;
			set;
		}

		public bool IsSelected
		{
			get
			{
				return m_isSelected;
			}
			set
			{
				// Only a real change does any work. Selecting shows the content, applies the
				// border brush when a border was supplied, and puts the localized title in the
				// title block. Deselecting hides the content, removes the brush and blanks the
				// title.
				if (m_isSelected != value)
				{
					PanelContentVisibility = value;
					if (null != m_panelButtonBorder)
					{
						m_panelButtonBorder.BorderBrush = (value ? m_buttonBorderBrush : null);
					}
					m_titleTextBlock.Text = (value ? App.GetString(m_titleResourceKey) : string.Empty);
					m_isSelected = value;
				}
			}
		}

		public LeftPanelItem(Border panelButtonBorder, TextBlock titleTextBlock, string titleResourceKey, SolidColorBrush buttonBorderBrush)
		{
			m_panelButtonBorder = panelButtonBorder;
			m_titleTextBlock = titleTextBlock;
			m_titleResourceKey = titleResourceKey;
			m_buttonBorderBrush = buttonBorderBrush;
		}
	}
}
