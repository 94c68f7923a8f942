/*
 * Contract that ReaderDialog calls when each dialog opens and when it closes.
 */
namespace TormeRa.Controls
{
	public interface IDialogService
	{
		void NewDialogOpened();
		void DialogClosed();
	}
}
