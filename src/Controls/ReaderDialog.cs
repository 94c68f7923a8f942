/*
 * Base window that notifies the application's dialog service when it is constructed and again when
 * it closes.
 */
using System.Windows;
using TormeRa.Pages;

namespace TormeRa.Controls
{
	public class ReaderDialog : Window
	{
		public ReaderDialog()
		{
			App.Instance.DialogService.NewDialogOpened();
		}

		protected override void OnClosed(System.EventArgs e)
		{
			App.Instance.DialogService.DialogClosed();
			base.OnClosed(e);
		}
	}
}
