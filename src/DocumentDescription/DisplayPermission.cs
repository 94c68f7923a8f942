/*
 * Supplies the Display permission type and builds a localized, readable description of what the
 * permission allows, using the permission and license handles passed to the base class.
 */
using System;

namespace TormeRa.DocumentDescription
{
    public class DisplayPermission : Permission
    {
        protected override TormeRa.DocumentDescription.PermissionType Type
        {
            get
            {
                return PermissionType.Display;
            }
        }

        public DisplayPermission(IntPtr permission, IntPtr license)
            : base(permission, license)
        {
        }

        protected override string CreateDescription()
        {
            string ID = GetDeviceId();
            string descr = string.Empty;
            // Chooses one of four resource strings depending on whether an expiration date and a
            // device id exist. The device id fills the first placeholder, and the expiration date,
            // converted to local time and shown as a short date, fills the placeholder after it.
            if (ExpirationDate == null)
            {
                if (String.IsNullOrEmpty(ID))
                {
                    descr = Pages.App.GetString("AllowViewing");
                }
                else
                {
                    descr = string.Format(Pages.App.GetString("AllowViewingOnDevice"), ID);
                }
            }
            else
            {
                if (String.IsNullOrEmpty(ID))
                {
                    descr = string.Format(Pages.App.GetString("AllowViewingUntil"), ExpirationDate.Value.ToLocalTime().ToShortDateString());
                }
                else
                {
                    descr = string.Format(Pages.App.GetString("AllowViewingOnDeviceUntil"), ID, ExpirationDate.Value.ToLocalTime().ToShortDateString());
                }
            }
            return descr;
        }
    }
}
