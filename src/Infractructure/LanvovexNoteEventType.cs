namespace TormeRa.Infractructure
{
	/// <summary>
	/// Kinds of change to a Lanvovex note: Added, Updated or Deleted, numbered from zero.
	/// </summary>
	public enum LanvovexNoteEventType
	{
		Added,
		Updated,
		Deleted
	};
}
