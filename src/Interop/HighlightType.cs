namespace TormeRa.Interop
{
	/// <summary>
	/// Highlight kinds numbered implicitly from zero to five.
	/// </summary>
	public enum HighlightType
	{
		None,
		Selection,
		Active,
		Annotation,
		/// <summary>
		/// Its value is 4, equal to the four members before it; Default after it gets 5.
		/// </summary>
		NumHighlightTypes,
		Default,
	}
}
