/*
 * Contract a document reading page exposes so other code can drive it without knowing its concrete
 * type. Callers read its drawing area size, owning window, scroll viewer, selected note index and
 * reading start time, and push state into it through set-only flags and commands for zoom, fonts,
 * colours, search results, table of contents selection and network status.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TormeRa.Reader;

namespace TormeRa.Pages
{
	public interface IDocumentPage
	{
		Size ImageDrawingAreaSize { get; }

		/// <summary>
		/// These flags are set-only, so callers cannot read the current state back through the
		/// interface.
		/// </summary>
		bool ShowScrollBar { set; }
		bool ShowHorizontalScrollBar { set; }
		bool ShowVerticalScrollBar { set; }
		Window ContainingWindow { get; }
		int SelectedNoteIndex { get; }

        /// <summary>
        /// Nullable, so callers must handle a page that reports no start time.
        /// </summary>
        DateTime? BookReadingStartTime { get; }

		bool IsZoomInButtonEnabled { set; }
		bool IsZoomOutButtonEnabled { set; }

		ScrollViewer ScrollViewerControl { get; }

		void ForceLayout();

		/// <summary>
		/// Both the previous and the new mode are passed, and either may be null.
		/// </summary>
		void UpdateZoomModeCheck(ZoomModes? previousZoomMode, ZoomModes? newZoomMode);

		void InvalidateSelection();

		void UpdateLocationSliderPosition(double position);

		void ChangeImageContainerMargin(int? newMargin);
		void ResetNoteType();

		void ChangeBackgroundColor(Color color);

		void ShowSearchResultsList(bool listNotEmpty, bool showMoreButton);

		void ShowZoomButtons(bool showButtons);

		void EnlargeFontSize();

		void DecreaseFontSize();

		void DisplayBookmarkToast(string pageNum);

		void SetScrollViewerBackground(SolidColorBrush backgroundBrush);
		/// <summary>
		/// Declared as a pair; the interface itself does not enforce calling them in order.
		/// </summary>
		void SuspendTableOfContentsSelection();
		void ResumeTableOfContentsSelection();

		/// <summary>
		/// The page number is nullable, so callers may pass null.
		/// </summary>
		void DisplayBackButton(int? backButtonPage);

		void SetNetworkStatus(bool available);
	}
}
