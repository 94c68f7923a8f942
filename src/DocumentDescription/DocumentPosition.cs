/*
 * Debounces reading-position changes before moving the reader to a page. SetPosition records the
 * latest fraction and starts a 400 ms timer if it is not already running. When the timer fires, it
 * stops itself and queues GoToPage on the dispatcher captured at construction, so only the last
 * position set in each window is applied. HumanReadableFraction gives the current page as a
 * fraction of the reading pages.
 */
using System;
using System.Timers;
using System.Windows.Threading;
using TormeRa.ViewModels;

namespace TormeRa.DocumentDescription
{
    public class DocumentPosition
    {
        private const int c_newPositionWaitPeriod = 400; //milliseconds

        private readonly ReaderViewModel m_viewModel;
        private readonly Timer m_newPositionTimer;
        /// <summary>
        /// Captured from the constructing thread, so the object must be created on the UI thread
        /// for GoToPage to run there.
        /// </summary>
        private readonly Dispatcher m_uiDispatcher;

        private double m_lastSetPosition;
        private bool m_changesTemporarilyDisabled;

        /// <summary>
        /// Defaults to false, so SetPosition does nothing until this is set.
        /// </summary>
        public bool ChangesEnabled { get; set; }

        public double HumanReadableFraction
        {
            get
            {
                var totalPages = m_viewModel.DocumentPageManager.TotalPages - 1d; //the last "page" is really the back cover, so there's one fewer reading page
                if (totalPages != 0)
                {
                    // With 11 pages the divisor is 10, so page 5 gives 0.5; a single page gives a
                    // divisor of 0, and a zero or negative result also gives 0.
                    var fraction = m_viewModel.DocumentPageManager.CurrentPage/totalPages;
                    if (fraction > 0)
                    {
                        return fraction;
                    }
                }

                return 0;
            }
        }

        public DocumentPosition(ReaderViewModel viewModel, DocumentPageManager pageManager)
        {
            m_viewModel = viewModel;

            m_uiDispatcher = Dispatcher.CurrentDispatcher;
            m_newPositionTimer = new Timer(c_newPositionWaitPeriod);
            m_newPositionTimer.Elapsed += OnNewPositionWaitPeriodElapsed;

            m_changesTemporarilyDisabled = false;
        }

        public void TemporarilyDisableChanges()
        {
            m_changesTemporarilyDisabled = true;
        }

        public void SetPosition(double position)
        {
            // Swallows exactly one following call, then clears itself, regardless of
            // ChangesEnabled.
            if (m_changesTemporarilyDisabled)
            {
                m_changesTemporarilyDisabled = false;
                return;
            }

            if (!ChangesEnabled)
            {
                return;
            }

            m_lastSetPosition = position;
            // An already running timer is not restarted, so the page moves 400 ms after the first
            // change in a burst, using whatever position was set last.
            if (!m_newPositionTimer.Enabled)
            {
                m_newPositionTimer.Enabled = true;
            }
        }

        private void OnNewPositionWaitPeriodElapsed(object source, ElapsedEventArgs e)
        {
            // The timer callback runs off the UI thread; disabling it makes the next SetPosition
            // start a fresh wait.
            m_newPositionTimer.Enabled = false;
            // The fraction is scaled by all pages, so 0.5 with 11 pages goes to page 5.5, which is
            // passed on as a double.
            var page = m_lastSetPosition * m_viewModel.DocumentPageManager.TotalPages;
            m_uiDispatcher.BeginInvoke(new Action(() => m_viewModel.GoToPage(page, true)));
        }
    }
}
