namespace TormeRa.Infractructure
{
	/// <summary>
	/// Lanvovex note kinds with lowercase member names, so ToString yields lowercase text such as
	/// "notes".
	/// </summary>
	public enum LanvovexNoteType
	{
		position,
		bookmarks,
		notes,
		highlight,
	};
}
