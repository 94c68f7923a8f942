/*
 * Zoom manager that renders the page as an image scaled by m_zoomFactor. The factor is set in one
 * of four ways: fit to width, fit to page, one of four preset levels, or free steps from zoom in
 * and out. Each path asks the document to recreate its image at the factor, sets the scroll bars,
 * and updates the zoom mode and its check indicator. Free stepping clears the mode to null. On
 * resize only the fit modes recompute; preset and free zoom keep their factor.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

using TormeRa.DocumentDescription;
using TormeRa.Interop;
using TormeRa.Pages;

namespace TormeRa.Reader
{
    public class FullPageZoomManager
        : ZoomManager
    {
        /// <summary>
        /// Preset factors for ZoomLevel0 to ZoomLevel3 in order. The array must stay sorted
        /// ascending for the binary search in SwitchZoomLevel.
        /// </summary>
        private static readonly double[] s_zoomLevels = { 1.00, 1.25, 2.00, 4.0 };
        private const double c_minimumZoomFactor = 0.25;
        private const double c_maximumZoomFactor = 6.00;
        /// <summary>
        /// Free zoom moves in steps of 0.125 and stays between 0.25 and 6.00.
        /// </summary>
        private const double c_zoomStep = 0.125;

        /// <summary>
        /// Scale set by whichever zoom path ran last and reused by ApplyZoom.
        /// </summary>
        double m_zoomFactor;

        public FullPageZoomManager(ZoomManager previousZoomManager, Document document, IDocumentPage documentPage)
            : base(previousZoomManager, document, documentPage)
        {
        }

        protected override ZoomModes? InitializeZoomMode()
        {
            return LastSelectedZoomMode;
        }

        protected override void UpdateZoomModeIndicator(ZoomManager previousZoomManager)
        {
            m_documentPage.UpdateZoomModeCheck(previousZoomManager == null ? null : previousZoomManager.ZoomMode, ZoomMode);
        }

        /// <summary>
        /// With a mode set, the mode is reapplied so that fit modes recompute from current sizes;
        /// with no mode, the page re-renders at the current free factor.
        /// </summary>
        public override void UpdatePageRender()
        {
            if (ZoomMode != null)
            {
                SwitchZoomMode((ZoomModes)ZoomMode);
            }
            else
            {
                ApplyZoom();
            }
        }

        public override void SwitchZoomMode(ZoomModes zoomMode)
        {
            switch (zoomMode)
            {
                case ZoomModes.FitToWidth:
                    SetZoomToFitToWidth();
                    break;
                case ZoomModes.FitToPage:
                    SetZoomToFitToPage();
                    break;
                case ZoomModes.ZoomLevel0:
                case ZoomModes.ZoomLevel1:
                case ZoomModes.ZoomLevel2:
                case ZoomModes.ZoomLevel3:
                    SetZoom(zoomMode);
                    break;
                default:
                    // Any ZoomModes value other than the six handled here throws.
                    throw new ArgumentException("Unrecognized zoom mode.");
            }
            base.SwitchZoomMode(zoomMode);
        }

        /// <summary>
        /// Parses with the invariant culture, so "1.25" works under any locale, and accepts only
        /// exact preset values. "1.25" finds index 1 and selects ZoomLevel1, while "1.5" has no
        /// match and throws.
        /// </summary>
        public override void SwitchZoomLevel(string zoomLevelStr)
        {
            double zoomFactor;
            if (!Double.TryParse(zoomLevelStr, NumberStyles.Any, CultureInfo.InvariantCulture, out zoomFactor))
            {
                throw new ArgumentException(string.Format("SwitchZoomLevel() was called with a string parameter that cannot be parsed as a double."));
            }

            int index = Array.BinarySearch(s_zoomLevels, zoomFactor);
            if (index < 0)
            {
                throw new ArgumentException(string.Format("The specified zoom level ({0:0.00}) has not been implemented.", zoomFactor));
            }

            // Relies on ZoomLevel0 to ZoomLevel3 being consecutive enum values.
            SwitchZoomMode(ZoomModes.ZoomLevel0 + index);

        }

        private void SetZoomToFitToWidth()
        {
            Size currentNaturalSize = m_document.GetCurrentNaturalSize();
            // Example: a 600-wide drawing area and a 400-wide page give a factor of 1.5, and the
            // height then scrolls vertically.
            m_zoomFactor = m_documentPage.ImageDrawingAreaSize.Width / currentNaturalSize.Width;
            m_document.RecreateImage(null, m_zoomFactor);
            UpdateZoomMode(ZoomModes.FitToWidth);
            m_documentPage.ShowVerticalScrollBar = true;
            m_documentPage.ShowHorizontalScrollBar = false;
        }

        private void SetZoomToFitToPage()
        {
            Size currentNaturalSize = m_document.GetCurrentNaturalSize();

            double widthRatio = m_documentPage.ImageDrawingAreaSize.Width / currentNaturalSize.Width;
            double heightRatio = m_documentPage.ImageDrawingAreaSize.Height / currentNaturalSize.Height;

            // Takes the smaller ratio so that both dimensions fit. An area of 600x800 and a page
            // of 400x600 give 1.5 and 1.333, so 1.333 is used.
            if (widthRatio < heightRatio)
            {
                m_zoomFactor = m_documentPage.ImageDrawingAreaSize.Width / currentNaturalSize.Width;
            }
            else
            {
                m_zoomFactor = m_documentPage.ImageDrawingAreaSize.Height / currentNaturalSize.Height;
            }

            m_document.RecreateImage(null, m_zoomFactor);
            UpdateZoomMode(ZoomModes.FitToPage);
            m_documentPage.ShowHorizontalScrollBar = false;
            m_documentPage.ShowVerticalScrollBar = false;
        }

        public void SetZoom(ZoomModes zoomMode)
        {
            UpdateZoomMode(zoomMode);
            // The offset from ZoomLevel0 indexes s_zoomLevels, so ZoomLevel2 gives 2.00.
            m_zoomFactor = s_zoomLevels[zoomMode - ZoomModes.ZoomLevel0];
            ApplyZoom();
        }

        private void ApplyZoom()
        {
            m_document.RecreateImage(null, m_zoomFactor);
            m_documentPage.ShowVerticalScrollBar = true;
            m_documentPage.ShowHorizontalScrollBar = true;
        }

        private void UpdateZoomMode(ZoomModes? newZoomMode)
        {
            // Determine whether to update zoom mode checkboxes
            ZoomModes? oldZoomMode = ZoomMode; // ZoomMode is a property that will attempt retrieve the previous zoom manager's zoom mode - so let's cache it!

            ZoomMode = newZoomMode;

            m_documentPage.UpdateZoomModeCheck(oldZoomMode, ZoomMode);
        }

        /// <summary>
        /// Only the fit modes depend on the drawing-area size. Preset levels and free zoom (a null
        /// mode) keep their factor on resize.
        /// </summary>
        public override void ResizeImage()
        {
            if (ZoomMode != null)
            {
                switch (ZoomMode)
                {
                    case ZoomModes.FitToPage:
                        SetZoomToFitToPage();
                        break;
                    case ZoomModes.FitToWidth:
                        SetZoomToFitToWidth();
                        break;
                }
            }
        }

        public override void IncreaseZoomLevel(int numberOfSteps = 1)
        {
            // The mode is cleared before the limit check, so even a refused step leaves no mode
            // checked.
            UpdateZoomMode(null);
            double newZoomFactor = m_zoomFactor + c_zoomStep * numberOfSteps;
            // Example: from 5.875, one step gives 6.0, which is allowed; from 6.0, a step would
            // give 6.125 and returns with nothing changed.
            if (newZoomFactor > c_maximumZoomFactor)
            {
                return;
            }

            m_zoomFactor = newZoomFactor;
            ApplyZoom();
            m_documentPage.IsZoomOutButtonEnabled = true;

            // Looks one fixed step ahead: at 6.0, adding 0.125 passes the maximum, so the zoom-in
            // button is disabled.
            if (m_zoomFactor + c_zoomStep > c_maximumZoomFactor)
            {
                m_documentPage.IsZoomInButtonEnabled = false;
            }
        }

        public override void DecreaseZoomLevel(int numberOfSteps = 1)
        {
            UpdateZoomMode(null);
            double newZoomFactor = m_zoomFactor - c_zoomStep * numberOfSteps;
            if (newZoomFactor < c_minimumZoomFactor)
            {
                return;
            }

            m_zoomFactor = newZoomFactor;
            ApplyZoom();
            m_documentPage.IsZoomInButtonEnabled = true;

            // Example: from 0.375, one step gives 0.25. Since 0.25 minus 0.125 is below the
            // minimum, the zoom-out button is disabled.
            if (m_zoomFactor - c_zoomStep < c_minimumZoomFactor)
            {
                m_documentPage.IsZoomOutButtonEnabled = false;
            }
        }

        /// <summary>
        /// Adds an arbitrary scale instead of fixed steps, but the limit check and the one-step
        /// look-ahead for the buttons match the step overload.
        /// </summary>
        public override void IncreaseZoomLevel(double scale)
        {
            UpdateZoomMode(null);
            double newZoomFactor = m_zoomFactor + scale;
            if (newZoomFactor > c_maximumZoomFactor)
            {
                return;
            }

            m_zoomFactor = newZoomFactor;
            ApplyZoom();
            m_documentPage.IsZoomOutButtonEnabled = true;

            if (m_zoomFactor + c_zoomStep > c_maximumZoomFactor)
            {
                m_documentPage.IsZoomInButtonEnabled = false;
            }
        }

        public override void DecreaseZoomLevel(double scale)
        {
            UpdateZoomMode(null);
            double newZoomFactor = m_zoomFactor - scale;
            if (newZoomFactor < c_minimumZoomFactor)
            {
                return;
            }

            m_zoomFactor = newZoomFactor;
            ApplyZoom();
            m_documentPage.IsZoomInButtonEnabled = true;

            if (m_zoomFactor - c_zoomStep < c_minimumZoomFactor)
            {
                m_documentPage.IsZoomOutButtonEnabled = false;
            }
        }

        /// <summary>
        /// Uses the same branching as UpdatePageRender: reapply the mode if there is one, otherwise
        /// render at the stored factor.
        /// </summary>
        public override void InitializeImage()
        {
            if (ZoomMode != null)
            {
                SwitchZoomMode((ZoomModes)ZoomMode);
            }
            else
            {
                ApplyZoom();
            }
        }
    }
}
