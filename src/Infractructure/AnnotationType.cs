namespace TormeRa.Infractructure
{
	/// <summary>
	/// Annotation kinds; Unknown comes last, so the zero default is Bookmark, not Unknown.
	/// </summary>
	public enum AnnotationType
	{
		Bookmark,
		Note,
		Highlight,
		Unknown
	}
}
