/*
 * Maps the document page's left-panel enum onto the integer-indexed base controller, sizing it to
 * the number of enum values and turning each identifier, or null, into an index for the base
 * methods.
 */
using System;
using System.Windows.Controls;

using TormeRa.Controls;

namespace TormeRa.Reader
{
    public class DocPageLeftPanelController
        : LeftPanelController
    {
        public DocPageLeftPanelController()
            : base(Enum.GetValues(typeof(DocPageLeftPanel)).Length)
        {
        }

        public void AddLeftPanelItem(DocPageLeftPanel itemId, LeftPanelItem newItem)
        {
            AddLeftPanelItem((int)itemId, newItem);
        }

        public void ActivateItem(DocPageLeftPanel? itemToActivate)
        {
            ActivateItem(itemToActivate == null ? (int?)null : (int)itemToActivate.Value);
        }
    }
}
