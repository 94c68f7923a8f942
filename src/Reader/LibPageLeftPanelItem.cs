/*
 * Stack-panel left-panel item that can carry an optional action, which the library page controller
 * runs when the item is activated while already active. The shorter constructor leaves that action
 * null, so a repeat activation goes through normal activation.
 */
using System;
using System.Windows.Controls;

using TormeRa.Controls;

namespace TormeRa.Reader
{
    public class LibPageLeftPanelItem
        : StackPanelLeftPanelItem
    {
        private readonly Action m_onSecondClick;

        public Action OnSecondClick
        {
            get
            {
                return m_onSecondClick;
            }
        }

        public LibPageLeftPanelItem(StackPanel panelContent, TextBlock titleTextBlock, string titleResourceKey)
           : this(panelContent, titleTextBlock, titleResourceKey, null)
        {
        }

        public LibPageLeftPanelItem(StackPanel panelContent, TextBlock titleTextBlock, string titleResourceKey, Action onSecondClick)
            : base(panelContent, titleTextBlock, titleResourceKey)
        {
            m_onSecondClick = onSecondClick;
        }
    }
}
