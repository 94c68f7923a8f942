/*
 * Highlight colours with explicit values; NotUsed is zero, so it is the enum's default value.
 */
namespace TormeRa.DocumentDescription
{
	public enum HighlightColors
	{
		NotUsed = 0,
		Yellow =  1,
		Red = 2,
		Green = 3,
		Orange = 4,
		Blue = 5
   }
}
