namespace TormeRa.NetMessaging
{
	/// <summary>
	/// Client command kinds; UpdateLink is the only member and has value zero.
	/// </summary>
	public enum ClientCommandType
	{
		UpdateLink
	}
}
