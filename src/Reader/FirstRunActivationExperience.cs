/*
 * Decides on first run whether to show the activation dialog, and shows it. The step is skipped
 * when reading the registry failed, or when an existing activation record's authority equals the
 * vendor ID, which differs when the debug server is used. Otherwise it opens the authorization
 * dialog.
 */
using System.Windows;

using NLog;

using TormeRa.Interop;
using TormeRa.Pages;
using TormeRa.Settings;

namespace TormeRa.Reader
{
    public class FirstRunActivationExperience
        : IFirstRunExperience
    {
        private Logger log = LogManager.GetCurrentClassLogger();

        #region IFirstRunExperience Members

        public bool ShouldRun(bool exceptionOnReadingRegistry)
        {
            log.Info("ShouldRun() - do we need to run First Run Activiation Experience?");
            if (exceptionOnReadingRegistry == true)
            {
                log.Debug("  No: Problem reading registry so we're probably already boned");
                return false;
            }

            ActivationInfo[] activationInfoArray = App.Instance.Activator.GetActivationInfos();
            // Compared by exact string equality against each record's Authority.
            string vendorId = App.IsDebugServer == true ? "LanvovexTest" : "Lanvovex";
            foreach (ActivationInfo activationInfo in activationInfoArray)
            {
                if (activationInfo.Authority == vendorId)
                {
                    log.Debug("  No: Already activated for vendor ID {0}", vendorId);
                    return false;
                }
            }

            log.Debug("  Yes: Nothing precluding it");
            return true;
        }

        public bool Run(Window ownerWindow)
        {
            AuthorizationDialogController activationController = new AuthorizationDialogController(new SimpleAuthorizationDialogBoxFactory(ownerWindow), null);

            activationController.DisplayDialog(false);

            // Reports success whatever the dialog outcome, so the first-run sequence never stops
            // at this step.
            return true;
        }

        #endregion
    }
}
