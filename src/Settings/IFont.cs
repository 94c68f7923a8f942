using System.Windows.Media;

namespace TormeRa.Settings
{
	/// <summary>
	/// Interface denoting a font.
	/// </summary>
	public interface IFont
	{
		/// <summary>
		/// The font name (e.g. "Arial", "Time New Roman").
		/// </summary>
		string Name { get; }

		double DisplaySize { get; }

		/// <summary>
		/// The font family.
		/// </summary>
		FontFamily FontFamily { get; }
	}
}
