namespace TormeRa.Settings
{
	/// <summary>
	/// Interface for setting that should be a part of the dynamic css.
	/// </summary>
	public interface ICssSetting
	{
		bool IsCssStringNeeded { get; }

		/// <summary>
		/// Create the css string corresponding to the setting.
		/// </summary>
		string CreateCssString();
	}
}
