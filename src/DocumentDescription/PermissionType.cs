/*
 * Document permission kinds stored as uint, implicitly numbered Display 0, Print 1, Excerpt 2.
 */
namespace TormeRa.DocumentDescription
{
	public enum PermissionType: uint
	{
		Display,
		Print,
		Excerpt
	}
}
