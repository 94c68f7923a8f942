namespace TormeRa.DocumentDescription
{
    using TormeRa.Pages;
    using TormeRa.ViewModels;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    /// <summary>
    /// Managing the scrolling, bit by bit, between pages, and not page by page.
    /// It's about manage scrolling behavior between pages, not inside a single page.
    /// </summary>
    public class PageScrollManager
    {
        /// <summary>
        /// The time to wait at the end of the document before auto flip the next page
        /// </summary>
        private const double c_scrollWait = 500;

        /// <summary>
        /// The time before manage a new scroll event (pause). It is useful with fast devices
        /// like touchpads, that generate too much scroll events
        /// </summary>
        private const double c_scrollPause = 250;

        /// <summary>
        /// The timer to wait at the end of the document before flip
        /// </summary>
        private System.Timers.Timer m_scrollWaitTimer;

        /// <summary>
        /// The timer for scroll pause timer.
        /// </summary>
        private System.Timers.Timer m_scrollPauseTimer;

        /// <summary>
        /// Last vertical offset when reaching the end of the screen. It allows to know
        /// if we must display a bottom menu.
        /// </summary>
        private double m_lastScrollDownOffset;

        /// <summary>
        /// Last up vertical offset.
        /// </summary>
        private double m_lastScrollUpOffset = 1;


        /// <summary>
        /// Constructor
        /// </summary>
        public PageScrollManager()
        {
            // Timer waiting when we have passed the bottom of the page
            this.m_scrollWaitTimer = new System.Timers.Timer(c_scrollWait);
            this.m_scrollWaitTimer.Elapsed += this.OnScrollWaitElapsed;

            // Timer waiting when the scroll as been handled, and we mut wait
            this.m_scrollPauseTimer = new System.Timers.Timer(c_scrollPause);
            this.m_scrollPauseTimer.Elapsed += this.OnScrollPauseElapsed;
        }

        /// <summary>
        /// The event handler for when we need to pass to the next screen.
        /// </summary>
        /// <param name="source">The event source</param>
        /// <param name="e">The event argument</param>
        private void OnScrollWaitElapsed(object source, System.Timers.ElapsedEventArgs e)
        {
            this.m_scrollWaitTimer.Enabled = false;
        }

        /// <summary>
        /// The event handler for disabling the scroll pause timer.
        /// </summary>
        /// <param name="source">The event source</param>
        /// <param name="e">The event argument</param>
        private void OnScrollPauseElapsed(object source, System.Timers.ElapsedEventArgs e)
        {
            this.m_scrollPauseTimer.Enabled = false;
        }

        /// <summary>
        /// Process the scrolling for two directions.
        /// </summary>
        /// <param name="readerViewModel">The reader view model</param>
        /// <param name="documentPage">The current document page</param>
        /// <param name="isScrollLeft">Indicates if we shall scroll left</param>
        public void ProcessHorizontalScrolling(ReaderViewModel readerViewModel, IDocumentPage documentPage, bool isScrollLeft)
        {
            // The continuous scrolling shall be explained. Another approach will be
            // to add dynamically buttons left and right when mouse is near the
            // frame left and right.
            if (documentPage.ScrollViewerControl.ComputedHorizontalScrollBarVisibility == Visibility.Visible)
            {
                // If a horizontal scroll bar is here, we must scroll horizontally
                if (isScrollLeft)
                {
                    documentPage.ScrollViewerControl.LineLeft();
                }
                else
                {
                    documentPage.ScrollViewerControl.LineRight();
                }
            }
            else
            {
                // If there is not a horizontal scroll bar, we must flip pages
                if (isScrollLeft)
                {
                    readerViewModel.PreviousScreen.Execute(null);
                }
                else
                {
                    readerViewModel.NextScreen.Execute(null);
                }
            }
        }

        /// <summary>
        /// Process the scrolling for two directions for mouse wheel event.
        /// </summary>
        /// <param name="readerViewModel">The reader view model</param>
        /// <param name="documentPage">The current document page</param>
        /// <param name="e">The mouse wheel event argument</param>
        public void ProcessMouseWheelScrolling(ReaderViewModel readerViewModel, IDocumentPage documentPage, MouseWheelEventArgs e)
        {
            this.ProcessContinuousScrolling(readerViewModel, documentPage, new MouseWheelScrollEventHandler(e));
        }

        /// <summary>
        /// Process the scrolling for two directions for keyboard event.
        /// </summary>
        /// <param name="readerViewModel">The reader view model</param>
        /// <param name="documentPage">The current document page</param>
        /// <param name="isScrollDown">Indicates if we shall scroll down</param>
        public void ProcessKeyboardScrolling(ReaderViewModel readerViewModel, IDocumentPage documentPage, bool isScrollDown)
        {
            this.ProcessContinuousScrolling(readerViewModel, documentPage, new KeyboardScrollEventHandler(isScrollDown));
        }

        /// <summary>
        /// Process the scrolling for two directions for scroll buttons event.
        /// </summary>
        /// <param name="readerViewModel">The reader view model</param>
        /// <param name="documentPage">The current document page</param>
        /// <param name="isScrollDown">Indicates if we shall scroll down</param>
        public void ProcessScrollButtonPress(ReaderViewModel readerViewModel, IDocumentPage documentPage, bool isScrollDown)
        {
            this.ProcessContinuousScrolling(readerViewModel, documentPage, new ScrollButtonScrollEventHandler(isScrollDown));
        }

        /// <summary>
        /// Process the scrolling by the user, between pages of the document.
        /// </summary>
        /// <param name="readerViewModel">The reader view model</param>
        /// <param name="documentPage">The current document page</param>
        /// <param name="eventHandler">The kind of event that caused the scroll down</param>        
        private void ProcessContinuousScrolling(ReaderViewModel readerViewModel, IDocumentPage documentPage, ScrollEventHandler eventHandler)
        {
            // The continuous scrolling shall be explained. Another approach will be
            // to add dynamically buttons left and right when mouse is near the
            // frame left and right.
            if (documentPage.ScrollViewerControl.ComputedVerticalScrollBarVisibility == Visibility.Visible)
            {
                if (this.m_scrollPauseTimer.Enabled)
                {
                    // When pause, cancel the wheel, and exit, no scroll
                    eventHandler.MarkEventAsHandled();
                    return;
                }

                if (eventHandler.IsScrollDown)
                {
                    if (documentPage.ScrollViewerControl.VerticalOffset
                        >= (documentPage.ScrollViewerControl.ExtentHeight - documentPage.ScrollViewerControl.ViewportHeight))
                    {
                        // We scroll down, and we are at the bottom of the document

                        if (documentPage.ScrollViewerControl.VerticalOffset > this.m_lastScrollDownOffset)
                        {
                            // This time we have scrolled, we need to wait for a short delay before jumping to
                            // the next screen
                            this.m_scrollWaitTimer.Enabled = true;
                        }
                        else
                        {
                            if (!this.m_scrollWaitTimer.Enabled)
                            {
                                // For this time we had scrolled since the wait time was over, we can flip the
                                // page and reset the state
                                readerViewModel.NextScreen.Execute(null);
                                eventHandler.MarkEventAsHandled();
                                this.m_lastScrollDownOffset = 0;

                                //We start scroll pause timer to prevent fast devices to generate too much scroll events
                                this.m_scrollPauseTimer.Enabled = true;
                                return;
                            }
                        }
                    }

                    // Otherwide, default scroll, no need to do anything else

                    this.m_lastScrollDownOffset = documentPage.ScrollViewerControl.VerticalOffset;
                    eventHandler.ScrollDown(documentPage.ScrollViewerControl);
                }
                else
                {
                    // We scroll up
                    if (documentPage.ScrollViewerControl.VerticalOffset <= 0)
                    {
                        // We are at the top of the document when we press up

                        if (documentPage.ScrollViewerControl.VerticalOffset < this.m_lastScrollUpOffset)
                        {
                            // This time we have scrolled, we need to wait for a short delay before jumping to
                            // the previous screen
                            this.m_scrollWaitTimer.Enabled = true;
                        }
                        else
                        {
                            if (!this.m_scrollWaitTimer.Enabled)
                            {
                                // For this time we had scrolled since the wait time was over, we can flip the
                                // page and reset the state
                                readerViewModel.PreviousScreen.Execute(null);
                                eventHandler.MarkEventAsHandled();
                                this.m_lastScrollUpOffset = 1;

                                //We start scroll pause timer to prevent fast devices to generate too much scroll events
                                this.m_scrollPauseTimer.Enabled = true;
                                return;
                            }
                        }
                    }

                    // Otherwide, default scroll, no need to do anything else
                    this.m_lastScrollUpOffset = documentPage.ScrollViewerControl.VerticalOffset;
                    eventHandler.ScrollUp(documentPage.ScrollViewerControl);
                }
            }
            else
            {
                if (this.m_scrollPauseTimer.Enabled)
                {
                    // When pause, cancel the wheel, and exit, no flip
                    eventHandler.MarkEventAsHandled();
                    return;
                }

                // If there is not a vertical scroll bar, we must flip pages
                if (eventHandler.IsScrollDown)
                {
                    readerViewModel.NextScreen.Execute(null);
                }
                else
                {
                    readerViewModel.PreviousScreen.Execute(null);
                }
                eventHandler.MarkEventAsHandled();

                //We start scroll pause timer to prevent fast devices to generate too much scroll events
                this.m_scrollPauseTimer.Enabled = true;
            }
        }
    }
}
