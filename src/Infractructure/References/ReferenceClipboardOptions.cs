using System;

namespace TormeRa.Infractructure.References
{
	/// <summary>
	/// Bit flags for what goes to the clipboard; Excerts | References combines to 5.
	/// </summary>
	[Flags]
	public enum ReferenceClipboardOptions
	{
		None = 0,
		Excerts = 1,
		Citations = 2,
		References = 4
	};
}
