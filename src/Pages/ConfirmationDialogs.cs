namespace TormeRa.Pages
{
	/// <summary>
	/// Which confirmation dialog to show, for Delete or Return; Delete is zero.
	/// </summary>
	public enum ConfirmationDialogs
	{
		Delete,
		Return
	}
}
