/*
 * Left-panel controller for the library page that maps LibPageLeftPanel values to the base
 * controller's integer indexes. Activating the panel that is already active runs that item's
 * second-click action instead, when the item has one. In every other case, including a null panel,
 * activation goes to the base.
 */
using System;
using System.Windows.Controls;
using TormeRa.Controls;

namespace TormeRa.Reader
{
    public class LibPageLeftPanelController
        : LeftPanelController
    {
        public LibPageLeftPanel? CurrentPanel
        {
            get
            {
                int? current = CurrentActiveItemIndex;
                // Casts the index straight back to the enum, so it relies on items having been
                // added under their enum values.
                return current == null ? (LibPageLeftPanel?)null : (LibPageLeftPanel)current.Value;
            }
        }

        public LibPageLeftPanelController()
            : base(Enum.GetValues(typeof(LibPageLeftPanel)).Length)
        {
        }

        public void AddLeftPanelItem(LibPageLeftPanel itemId, LibPageLeftPanelItem newItem)
        {
            AddLeftPanelItem((int)itemId, newItem);
        }

        public void ActivateItem(LibPageLeftPanel? itemToActivate)
        {
            int? index = itemToActivate == null ? (int?)null : (int)itemToActivate.Value;

            // A repeat activation with no second-click action falls through and re-activates
            // through the base.
            if (itemToActivate != null && CurrentPanel != null && itemToActivate.Value == CurrentPanel.Value)
            {
                LibPageLeftPanelItem leftPanelItem = base.CurrentLeftPanelItem as LibPageLeftPanelItem;
                if (leftPanelItem.OnSecondClick != null)
                {
                    leftPanelItem.OnSecondClick();
                    return;
                }
            }

            base.ActivateItem(index);
        }
    }
}
