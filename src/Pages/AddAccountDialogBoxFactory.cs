/*
 * Creates the dialog for adding one account. Each call returns a new instance owned by the window
 * given to the factory's constructor.
 */
using System.Windows;
using TormeRa.Controls;

namespace TormeRa.Pages
{
  /// <summary>
  /// Adding one new account (by the '+' button)
  /// </summary>
  public class AddAccountDialogBoxFactory : AuthorizationDialogBoxFactory
  {
    public AddAccountDialogBoxFactory(Window ownerWindow)
      : base(ownerWindow)
    {
    }

    public override AuthorizationDialogBox CreateNewInstance(bool isCreateAccountHidden = false)
    {
      return new AddAccountDialogBox()
      {
        Owner = this.OwnerWindow
      };
    }
  }
}
