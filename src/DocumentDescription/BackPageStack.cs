/*
 * Keeps the history of positions the reader can return to and keeps the page's back button in step
 * with it. Push shows the button for the pushed page, and Pop shows the next page down or hides
 * the button. RegisterPageTurn drops the whole history after enough ordinary page turns.
 */
using System.Collections.Generic;
using TormeRa.Pages;

namespace TormeRa.DocumentDescription
{
    public class BackPageStack
    {
        /// <summary>
        /// Number of turns allowed after the last push; the seventh turn clears the stack.
        /// </summary>
        private const int c_pageTurnsToResetStack = 6;

        private readonly IDocumentPage m_documentPage;
        private readonly Stack<BackPage> m_stack;
        private int m_pageTurnCounter;

        public BackPageStack(IDocumentPage documentPage)
        {
            m_documentPage = documentPage;
            m_stack = new Stack<BackPage>();
            m_pageTurnCounter = 0;
        }

        public void Push(BackPage backPage)
        {
            m_stack.Push(backPage);
            m_documentPage.DisplayBackButton(backPage.PageNumber);
            // A new jump restarts the turn count. Pop does not restart it.
            m_pageTurnCounter = 0;
        }

        public BackPage Pop()
        {
            if (m_stack.Count > 0)
            {
                BackPage result = m_stack.Pop();

                if (m_stack.Count > 0)
                {
                    m_documentPage.DisplayBackButton(m_stack.Peek().PageNumber);
                }
                else
                {
                    // No page remains, so the button is given null.
                    m_documentPage.DisplayBackButton(null);
                }

                return result;
            }

            // An empty stack returns null and leaves the button as it is.
            return null;
        }

        public void RegisterPageTurn()
        {
            m_pageTurnCounter++;
            // The counter is not reset here, so each further turn clears again until the next
            // Push.
            if (m_pageTurnCounter > c_pageTurnsToResetStack)
            {
                ClearBackPageStack();
                m_documentPage.DisplayBackButton(null);
            }
        }

        private void ClearBackPageStack()
        {
            m_stack.Clear();
        }
    }
}
