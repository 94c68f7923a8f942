/*
 * The same side panel section as the StackPanel variant, except that its content is a Grid.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TormeRa.Controls
{
	public class GridLeftPanelItem : LeftPanelItem
	{
		private readonly Grid m_panelContent;

		protected override bool PanelContentVisibility
		{
			get
			{
				return m_panelContent.Visibility == Visibility.Visible;
			}
			set
			{
				// Deselecting uses Hidden, so the grid keeps its layout space. The three-argument
				// constructor passes no border or brush, so no highlight changes.
				m_panelContent.Visibility = (value ? Visibility.Visible : Visibility.Hidden);
			}
		}

		public GridLeftPanelItem(Grid panelContent, TextBlock titleTextBlock, string titleResourceKey) : this(panelContent, null, titleTextBlock, titleResourceKey, null)
		{
		}

		public GridLeftPanelItem(Grid panelContent, Border panelButtonBorder, TextBlock titleTextBlock, string titleResourceKey, SolidColorBrush buttonBorderBrush) : base(panelButtonBorder, titleTextBlock, titleResourceKey, buttonBorderBrush)
		{
			m_panelContent = panelContent;
		}
	}
}
