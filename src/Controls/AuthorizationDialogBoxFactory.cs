/*
 * Makes a new sign-in dialog owned by the given window on each call (SimpleAuthorizationDialogBoxFactory,
 * AddAccountDialogBoxFactory); AuthorizationDialogController shows it.
 */
using System.Windows;

namespace TormeRa.Controls
{
	public abstract class AuthorizationDialogBoxFactory
	{
		protected AuthorizationDialogBoxFactory(Window ownerWindow)
		{
			OwnerWindow = ownerWindow;
		}

		protected Window OwnerWindow { get; private set; }

		public abstract AuthorizationDialogBox CreateNewInstance(bool isCreateAccountHidden = false);
	}
}
