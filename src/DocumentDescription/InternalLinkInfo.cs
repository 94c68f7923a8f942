/*
 * Hit area of one internal link: the renderer's link start and end become rectangles through the
 * Document, and a point hits when any rectangle contains it.
 */
namespace TormeRa.DocumentDescription
{
	using TormeRa.Interop;
	using System.Linq;
	using System.Windows;

	public class InternalLinkInfo
	{
		private readonly Rect[] m_rectangles;

		public InternalLinkInfo(int linkIndex, Document doc, System.IntPtr renderer)
		{
			using (Location linkStart = new Location(NativeCommandExecutor.Instance.GetLinkStart(renderer, linkIndex)))
			using (Location linkEnd = new Location(NativeCommandExecutor.Instance.GetLinkEnd(renderer, linkIndex)))
			{
				this.m_rectangles = doc.GetRectangles(linkStart, linkEnd, true);
			}
		}

		public bool IsPointInLink(Point point)
		{
			return this.m_rectangles != null && this.m_rectangles.Any(r => r.Contains(point));
		}
	}
}
