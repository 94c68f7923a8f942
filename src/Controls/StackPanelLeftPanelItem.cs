/*
 * A side panel section whose content is a StackPanel. The short constructor passes no border or
 * brush, so selection only switches the content and the title.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TormeRa.Controls
{
	public class StackPanelLeftPanelItem : LeftPanelItem
	{
		private readonly StackPanel m_panelContent;

		protected override bool PanelContentVisibility
		{
			get
			{
				return m_panelContent.Visibility == Visibility.Visible;
			}
			set
			{
				// Uses Hidden rather than Collapsed, so deselected content keeps its layout space;
				// the content counts as visible only when it is exactly Visible.
				m_panelContent.Visibility = (value ? Visibility.Visible : Visibility.Hidden);
			}
		}

		public StackPanelLeftPanelItem(StackPanel panelContent, TextBlock titleTextBlock, string titleResourceKey) : this(panelContent, null, titleTextBlock, titleResourceKey, null)
		{
		}

		public StackPanelLeftPanelItem(StackPanel panelContent, Border panelButtonBorder, TextBlock titleTextBlock, string titleResourceKey, SolidColorBrush buttonBorderBrush) : base(panelButtonBorder, titleTextBlock, titleResourceKey, buttonBorderBrush)
		{
			m_panelContent = panelContent;
		}
	}
}
