/*
 * Sort orders for a document library listing, by title, author, added date or expired date.
 */
namespace TormeRa.DocumentDescription
{
	public enum DocumentLibraryOrder
	{
		ByTitle,
		ByAuthor,
		ByAddedDate,
		ByExpiredDate
	}
}
