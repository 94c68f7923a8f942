namespace TormeRa.Interop
{
	public enum MouseButton
	{
		Left
	}
}
