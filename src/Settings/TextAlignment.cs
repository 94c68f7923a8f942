namespace TormeRa.Settings
{
	/// <summary>
	/// Enum declaring the different text alignment options.
	/// </summary>
	public enum TextAlignment
	{
		Default,
		Center,
		Left,
		Right,
		Justify
	}
}
