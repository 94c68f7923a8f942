/*
 * Tree node for one table-of-contents entry. It builds its whole subtree at construction, with one
 * child node per entry in TocItems.
 */
using System.Windows.Controls;
using TormeRa.Reader;

namespace TormeRa.Controls
{
	public class TocTreeViewItem : TreeViewItem
	{
		private readonly TOCItem m_tocItem;

		public TocTreeViewItem(TOCItem tocItem)
		{
			this.m_tocItem = tocItem;
			this.Header = tocItem.Title;

			// A null TocItems list makes this node a leaf.
			if (tocItem.TocItems != null)
			{
				tocItem.TocItems.ForEach(t => this.Items.Add(new TocTreeViewItem(t)));
			}
		}

		public TOCItem TocItem
		{
			get
			{
				return this.m_tocItem;
			}
		}
	}
}
