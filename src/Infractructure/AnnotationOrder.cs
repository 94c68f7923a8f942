namespace TormeRa.Infractructure
{
	/// <summary>
	/// Annotation orderings, by location or by date; ByLocation is zero, so it is the default.
	/// </summary>
	public enum AnnotationOrder
	{
		ByLocation,
		ByDate
	}
}
