namespace TormeRa.Interop
{
	public enum MouseAction
	{
		ButtonUp
	}
}
