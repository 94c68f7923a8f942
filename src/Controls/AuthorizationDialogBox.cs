/*
 * Base of the sign-in dialogs (SimpleAuthorizationDialogBox, AddAccountDialogBox). It gives the
 * dialog an AuthorizationViewModel, and on OK checks the connection and the
 * dialog's own conditions before closing with IsAuthenticatedCancelled cleared; any other way of
 * closing counts as cancelled. AuthorizationDialogController then reads LoginId, Password and
 * VendorId and activates the account.
 */
using System.Windows;
using TormeRa.Interop;
using TormeRa.Pages;
using TormeRa.ViewModels;

namespace TormeRa.Controls
{
	public abstract class AuthorizationDialogBox : ReaderDialog, IAuthorizationDialogBox
	{
		public bool IsAuthenticatedCancelled { get; set; } = true;

		public virtual string LoginId { get { return string.Empty; } }

		public virtual string Password { get { return string.Empty; } }

		public virtual string VendorId { get { return string.Empty; } }

		protected virtual AuthorizationViewModel ViewModel { get { return DataContext as AuthorizationViewModel; } }

		/// <summary>
		/// Called by the derived dialog after InitializeComponent.
		/// </summary>
		protected void Initialize()
		{
			var viewModel = new AuthorizationViewModel((ViewModelLocator)App.Instance.TryFindResource("viewModelLocator"));
			viewModel.AuthorizationDialogBox = this;
			// A created account signs in at once with the e-mail and password just entered.
			viewModel.AccountCreate += (sender, e) => OnOkClick(sender, null);
			viewModel.CheckExternalActivation();
			DataContext = viewModel;
		}

		protected void OnOkClick(object sender, RoutedEventArgs e)
		{
			if (!NativeInternetOptions.IsInternetAvailable())
			{
				DisplayNoInternetConnection();
				return;
			}

			if (!CheckExtraConditions())
			{
				return;
			}

			IsAuthenticatedCancelled = false;
			CloseDialog();
		}

		protected virtual bool CheckExtraConditions()
		{
			return true;
		}

		/// <summary>
		/// Each dialog shows its own message.
		/// </summary>
		public virtual void DisplayNoInternetConnection()
		{
		}

		public void CloseDialog()
		{
			Close();
		}

		protected void DisplayWarningMessage(string titleResourceId, string messageResourceId)
		{
			var messageBox = new AppMessageDialogBox(App.GetString(titleResourceId), App.GetString(messageResourceId));
			messageBox.Owner = this;
			messageBox.ShowDialog();
		}
	}
}
