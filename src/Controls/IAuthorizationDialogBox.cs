/*
 * Contract for a dialog that can report no connection and close itself.
 */
namespace TormeRa.Controls
{
	public interface IAuthorizationDialogBox
	{
		void DisplayNoInternetConnection();
		void CloseDialog();
	}
}
