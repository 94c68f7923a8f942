/*
 * Lets an attached key processor see each key press, while the scroll viewer still applies its own
 * key handling.
 */
using System.Windows.Input;
using System.Windows.Controls;
using TormeRa.Reader;

namespace TormeRa.Controls
{
	public class KeyProcessorScrollViewer : ScrollViewer
	{
		public IKeyProcessor KeyProcessor
		{
			private get;
			set;
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			bool isKeyProcessed = false;
			if (this.KeyProcessor != null)
			{
				isKeyProcessed = this.KeyProcessor.ProcessKey(e.Key);
			}
			// The base handling runs whether or not the processor consumed the key, and the event
			// is marked handled only afterwards.
			base.OnKeyDown(e);
			if (isKeyProcessed)
			{
				e.Handled = true;
			}
		}
	}
}
