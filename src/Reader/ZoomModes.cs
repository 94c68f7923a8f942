namespace TormeRa.Reader
{
	/// <summary>
	/// Zoom modes: fit to page, fit to width, or one of four numbered zoom levels.
	/// </summary>
	public enum ZoomModes
	{
		FitToPage,
		FitToWidth,
		ZoomLevel0,
		ZoomLevel1,
		ZoomLevel2,
		ZoomLevel3
	}
}
