/*
 * Zoom manager for documents that zoom by changing font size rather than scaling an image. Zoom in
 * and out call the page's enlarge or decrease font-size method once per step, and the image,
 * render and zoom-level operations do nothing. It has no zoom mode of its own, so it clears the
 * mode indicator left by the previous manager.
 */
using TormeRa.DocumentDescription;
using TormeRa.Pages;

namespace TormeRa.Reader
{
    public class FontSizeZoomManager
        : ZoomManager
    {
        private const int c_fontSizeDelta = 1;

        public static int FontSizeDelta
        {
            get { return c_fontSizeDelta; }
        }

        public FontSizeZoomManager(ZoomManager previousZoomManager, Document document, IDocumentPage documentPage)
            : base(previousZoomManager, document, documentPage)
        {
        }

        protected override ZoomModes? InitializeZoomMode()
        {
            return null;
        }

        protected override void UpdateZoomModeIndicator(ZoomManager previousZoomManager)
        {
            // Passes the previous mode as the one to uncheck and null as the new one, so no mode
            // stays checked.
            m_documentPage.UpdateZoomModeCheck(previousZoomManager == null ? null : previousZoomManager.ZoomMode, null);
        }

        public override void UpdatePageRender()
        {
        }

        public override void SwitchZoomLevel(string zoomLevelStr)
        {
        }

        public override void ResizeImage()
        {
        }

        /// <summary>
        /// A step count of zero or less makes no call.
        /// </summary>
        public override void IncreaseZoomLevel(int numberOfSteps = 1)
        {
            for (int i = 0; i < numberOfSteps; i++)
            {
                m_documentPage.EnlargeFontSize();
            }
        }

        public override void DecreaseZoomLevel(int numberOfSteps = 1)
        {
            for (int i = 0; i < numberOfSteps; i++)
            {
                m_documentPage.DecreaseFontSize();
            }
        }

        public override void InitializeImage()
        {
        }
    }
}
