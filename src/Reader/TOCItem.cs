/*
 * Holds one table-of-contents entry: its title, location and page position, plus its child
 * entries, which form a tree. Only the child list can be replaced after construction; the
 * parameterless constructor leaves every value unset.
 */
using System.Collections.Generic;
using TormeRa.Interop;

namespace TormeRa.Reader
{
  /// <summary>
  /// Item of a table of contents, with its nested items.
  /// </summary>
  public class TOCItem
  {
      public TOCItem()
      {
      }

      public TOCItem(string title, Location location, double pagePosition, List<TOCItem> tocItems)
      {
          Title = title;
          Location = location;
          PagePosition = pagePosition;
          TocItems = tocItems;
      }

      public string Title { get; private set; }

      public Location Location { get; private set; }

      public double PagePosition { get; private set; }

      public List<TOCItem> TocItems { get; set; }  

  }
}
