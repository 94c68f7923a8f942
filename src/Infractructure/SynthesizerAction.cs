namespace TormeRa.Infractructure
{
	/// <summary>
	/// Speech synthesizer commands Play, Pause and Stop, numbered implicitly from zero upward.
	/// </summary>
	public enum SynthesizerAction
	{
		Play,
		Pause,
		Stop
	};
}
