namespace TormeRa.DocumentDescription
{
    using System.Windows.Controls;
    using System.Windows.Input;

    /// <summary>
    /// Small abstract class for handling scroll events
    /// </summary>
    internal abstract class ScrollEventHandler
    {
        /// <summary>
        /// Indicates if it's scroll down or scroll up
        /// </summary>
        private readonly bool m_isScrollDown;

        /// <summary>
        /// Returns true if we need to scroll down
        /// </summary>
        public bool IsScrollDown
        {
            get { return this.m_isScrollDown; }
        }

        /// <summary>
        /// Composer
        /// </summary>
        public ScrollEventHandler(bool isScrollDown)
        {
            this.m_isScrollDown = isScrollDown;
        }

        /// <summary>
        /// If needed, mark event as handled so it won't do anything after
        /// </summary>
        public virtual void MarkEventAsHandled()
        {
        }

        /// <summary>
        /// Virtual call for scrolling up
        /// </summary>
        /// <param name="scrollViewer">The current scroll viewer.</param>
        public virtual void ScrollUp(ScrollViewer scrollViewer)
        { }

        /// <summary>
        /// Virtual call for scrolling down
        /// </summary>
        /// <param name="scrollViewer">The current scroll viewer.</param>
        public virtual void ScrollDown(ScrollViewer scrollViewer)
        { }
    }

    /// <summary>
    /// Small class for handling and interpreting keyboard scroll events
    /// </summary>
    internal class KeyboardScrollEventHandler : ScrollEventHandler
    {
        /// <summary>
        /// Composer
        /// </summary>
        public KeyboardScrollEventHandler(bool isScrollDown) : base(isScrollDown) { }

        /// <summary>
        /// Scroll up
        /// </summary>
        /// <param name="scrollViewer">The current scroll viewer.</param>
        public override void ScrollUp(ScrollViewer scrollViewer)
        {
            scrollViewer.LineUp();
        }

        /// <summary>
        /// Scroll down
        /// </summary>
        /// <param name="scrollViewer">The current scroll viewer.</param>
        public override void ScrollDown(ScrollViewer scrollViewer)
        {
            scrollViewer.LineDown();
        }
    }

    /// <summary>
    /// Small class for handling and interpreting mouse scroll events
    /// </summary>
    internal class MouseWheelScrollEventHandler : ScrollEventHandler
    {
        /// <summary>
        /// The original mouse scroll event argument.
        /// </summary>
        private readonly MouseWheelEventArgs m_eventArgs;

        /// <summary>
        /// Composer
        /// </summary>        
        public MouseWheelScrollEventHandler(MouseWheelEventArgs e)
            : base(e.Delta < 0)
        {
            this.m_eventArgs = e;
        }

        /// <summary>
        /// Mark event as handled so it won't do anything after
        /// </summary>
        public override void MarkEventAsHandled()
        {
            this.m_eventArgs.Handled = true;
        }
    }

    /// <summary>
    /// Small class for handling and interpreting scroll button events
    /// </summary>
    internal class ScrollButtonScrollEventHandler : ScrollEventHandler
    {
        /// <summary>
        /// Composer
        /// </summary>
        public ScrollButtonScrollEventHandler(bool isScrollDown) : base(isScrollDown) { }
    }
}
