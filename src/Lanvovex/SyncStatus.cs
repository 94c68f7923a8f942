namespace TormeRa.Lanvovex
{
	/// <summary>
	/// Sync states of a Lanvovex record: three pending marks, then Synced as the last value.
	/// </summary>
	public enum SyncStatus
	{
		MarkForCreate,
		MarkForUpdate,
		MarkForDelete,
		Synced
	}
}
