namespace TormeRa.Infractructure.References
{
	/// <summary>
	/// Citation styles for references, APA or Harvard, with APA as the zero default.
	/// </summary>
	public enum ReferenceStyle
	{
		APA,
		Harvard
	}
}
