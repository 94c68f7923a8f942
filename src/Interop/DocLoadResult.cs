namespace TormeRa.Interop
{
	/// <summary>
	/// Load state of a document; NotLoadedYet is zero, the value an unset field holds.
	/// </summary>
	public enum DocLoadResult
	{
		NotLoadedYet = 0,
		SuccessfullyLoaded = 1,
		LoadError = 2,
		LockedFile = 3
	}
}
