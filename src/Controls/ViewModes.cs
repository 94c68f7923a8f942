/*
 * Reading themes: SettingsDialogBox gives Night and Sepia fixed backgrounds, and Normal uses the
 * user's colour.
 */
namespace TormeRa.Controls
{
	public enum ViewModes
	{
		Normal,
		Night,
		Sepia
	}
}
