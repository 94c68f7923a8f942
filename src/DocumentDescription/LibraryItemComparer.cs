/*
 * Orders library items by the mode in Order, which defaults to title.
 */
namespace TormeRa.DocumentDescription
{
	using System;
	using System.Collections.Generic;

	public class LibraryItemComparer : IComparer<LibraryItem>
	{
		public DocumentLibraryOrder Order { get; set; }

		public LibraryItemComparer()
		{
			this.Order = DocumentLibraryOrder.ByTitle;
		}

		public int Compare(LibraryItem x, LibraryItem y)
		{
			switch (this.Order) {
				case DocumentLibraryOrder.ByTitle:
					// String.Compare is culture-sensitive and orders null before any string.
					return String.Compare(x.Name, y.Name);
				case DocumentLibraryOrder.ByAuthor:
					return String.Compare(x.Author, y.Author);
				case DocumentLibraryOrder.ByAddedDate:
					// Items of the same kind sort newest added first; across kinds, cloud items go
					// after local ones.
					bool isXCloudLibraryItem = x is LanvovexCloudLibraryItem;
					bool isYCloudLibraryItem = y is LanvovexCloudLibraryItem;

					//This is like this on purpose, so that we can know when we will need to update this
					if ((isXCloudLibraryItem && isYCloudLibraryItem) || (!isXCloudLibraryItem && !isYCloudLibraryItem))
					{
						return -1 * DateTime.Compare(x.AddDate, y.AddDate);
					}

					if (isXCloudLibraryItem)
					{
						return 1;
					}

					return -1;
				case DocumentLibraryOrder.ByExpiredDate:
					// Items without an expiry sort after those with one, and dated items sort
					// earliest expiry first.
					if (!x.LoanExpirationDate.HasValue)
					{
						if (y.LoanExpirationDate.HasValue)
						{
							return 1;
						}

						return 0;
					}

					if (!y.LoanExpirationDate.HasValue)
					{
						return -1;
					}

					return DateTime.Compare(x.LoanExpirationDate.Value, y.LoanExpirationDate.Value);
				default:
					throw new System.IO.InvalidDataException("Somehow DocumentLibraryItemComparer is set to an order of documents that we haven't defined.");
			}
		}
	}
}
