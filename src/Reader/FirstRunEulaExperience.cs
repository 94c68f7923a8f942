/*
 * Shows the licence agreement as a modal dialog when the configuration string DisplayEula is
 * exactly "true". Any result other than acceptance, including cancel, closing the dialog or an
 * exception while showing it, shuts the application down and returns false.
 */
using System;
using System.Windows;

using NLog;

using TormeRa.Interop;
using TormeRa.Pages;
using TormeRa.Settings;

namespace TormeRa.Reader
{
    public class FirstRunEulaExperience
        : IFirstRunExperience
    {
        private Logger log = LogManager.GetCurrentClassLogger();

        #region IFirstRunExperience Members

        public bool ShouldRun(bool exceptionOnReadingRegistry)
        {
            log.Info("ShouldRun() - do we need to run EULA display?");
            // Exact comparison, so "True" or "TRUE" leaves the EULA off.
            bool showEulaConfig = App.GetString("DisplayEula") == "true";
            log.Debug("  Config DisplayEula: " + showEulaConfig.ToString());
            return showEulaConfig;
        }

        public bool Run(Window ownerWindow)
        {
            bool? dialogResult = null;
            try
            {
                dialogResult = new EulaDialogBox { Owner = ownerWindow }.ShowDialog();
            }
            catch (Exception ex)
            {
                log.Error(ex, "Exception while trying to display the EULA dialog.");
                dialogResult = null;
            }

            if (dialogResult == null || dialogResult != true)
            {
                // Requests shutdown and returns false, so the caller skips the remaining steps and
                // does not record first run as done.
                Application.Current.Shutdown();
                return false;
            }
            return true;
        }

        #endregion
    }
}
