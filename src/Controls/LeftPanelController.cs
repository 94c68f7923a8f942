/*
 * Holds a fixed-size array of side panel sections indexed by id and keeps at most one of them
 * selected. Subclasses fill the slots with AddLeftPanelItem before calling ActivateItem.
 */
namespace TormeRa.Controls
{
	public class LeftPanelController
	{
		private readonly LeftPanelItem[] m_leftPanelItems;

		protected int? CurrentActiveItemIndex
		{
			get;
			private set;
		}

		protected LeftPanelItem CurrentLeftPanelItem
		{
			get
			{
				if (!CurrentActiveItemIndex.HasValue)
				{
					return null;
				}
				return m_leftPanelItems[CurrentActiveItemIndex.Value];
			}
		}

		public LeftPanelController(int leftPanelItemsListSize)
		{
			m_leftPanelItems = new LeftPanelItem[leftPanelItemsListSize];
			CurrentActiveItemIndex = null;
		}

		protected void AddLeftPanelItem(int itemId, LeftPanelItem newItem)
		{
			m_leftPanelItems[itemId] = newItem;
		}

		/// <summary>
		/// The old item is deselected before the new one is selected. Passing null deselects
		/// everything, and activating the current index hides it and then shows it again. Every
		/// index used here must already hold an item.
		/// </summary>
		protected void ActivateItem(int? itemToActivate)
		{
			if (CurrentActiveItemIndex.HasValue)
			{
				m_leftPanelItems[CurrentActiveItemIndex.Value].IsSelected = false;
			}
			CurrentActiveItemIndex = itemToActivate;
			if (CurrentActiveItemIndex.HasValue)
			{
				m_leftPanelItems[CurrentActiveItemIndex.Value].IsSelected = true;
			}
		}
	}
}
