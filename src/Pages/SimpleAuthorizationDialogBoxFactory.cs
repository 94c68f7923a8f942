/*
 * Factory that gives callers a new SimpleAuthorizationDialogBox on each call, owned by the window
 * passed to the base constructor and optionally hiding the create-account option.
 */
using TormeRa.Controls;
using TormeRa.Lanvovex;
using NLog;
using System.Windows;

namespace TormeRa.Pages
{
    public class SimpleAuthorizationDialogBoxFactory : AuthorizationDialogBoxFactory
    {
        private readonly Logger _log = LogManager.GetCurrentClassLogger();

        public SimpleAuthorizationDialogBoxFactory(Window ownerWindow)
            : base(ownerWindow)
        {
            _log.Info("SimpleAuthorizationDialogBoxFactory ctor");
        }

        public override AuthorizationDialogBox CreateNewInstance(bool isCreateAccountHidden = false)
        {
            // A fresh dialog on every call; showing it is left to the caller.
            return new SimpleAuthorizationDialogBox()
            {
                Owner = OwnerWindow,
                IsCreateAccountHidden = isCreateAccountHidden
            };
        }
    }
}
