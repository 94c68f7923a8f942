/*
 * Runs first-launch steps in two groups: the non-skippable group (the EULA) first, then the
 * skippable group (activation). A registry value under the app key marks that the first group
 * finished. When the value already holds the marker string, Run returns before either group runs,
 * so later launches skip activation as well. The marker is written only after every non-skippable
 * step that chose to run has succeeded, and only if the key was obtained. A failed write is
 * ignored. If reading the registry threw, each step's ShouldRun is told so.
 */
using System.Windows;
using Microsoft.Win32;

using NLog;

using TormeRa.Interop;
using TormeRa.Pages;
using TormeRa.Settings;

namespace TormeRa.Reader
{
    public class FirstRunManager
    {
        private const string c_firstRunExperienceRegValue = "FXP";
        /// <summary>
        /// Compared as a string; a missing value or any other value counts as not done.
        /// </summary>
        private const string c_firstRunExperienceTrueString = "510";
        private const string c_disableFirstRunExperienceTrue = "true";

        private Logger log = LogManager.GetCurrentClassLogger();
        private readonly IFirstRunExperience[] m_nonSkippableExperiences;
        private readonly IFirstRunExperience[] m_skippableExperiences;
        private readonly Window m_ownerWindow;

        public FirstRunManager(Window ownerWindow)
        {
            m_ownerWindow = ownerWindow;
            m_nonSkippableExperiences = new IFirstRunExperience[] { new FirstRunEulaExperience() };
            m_skippableExperiences = new IFirstRunExperience[] { new FirstRunActivationExperience() };
        }

        public void Run()
        {
            // Configuration can switch off the First Run Experience entirely
            if (App.GetString("DisableFirstRunExperience") == c_disableFirstRunExperienceTrue)
                return;

            bool exceptionOnReadingRegistry = false;
            // Stays null when GetAppRegistrykey throws, which later blocks the marker write.
            RegistryKey key = null;
            // NOTE this is for lack of a better storage mechanism - won't retain registry settings over a Uninstall/Install cycle!
            try
            {
                key = AppSettings.GetAppRegistrykey();
                object value = key.GetValue(c_firstRunExperienceRegValue);

                string result = value != null ? value.ToString() : null;
                if (string.IsNullOrEmpty(result) || result != c_firstRunExperienceTrueString)
                {
                    // Go ahead with non-skippable first run experiences
                }
                else
                {
                    return; // Short Circuiting
                }
            }
            catch (System.Exception ex)
            {
                log.Error(ex, "Exception while reading the Registry.");
                exceptionOnReadingRegistry = true;
            }

            // False means a step failed, for example the EULA was declined, so neither the marker
            // write nor the skippable group happens.
            if (!RunFirstRunExperienceSet(m_nonSkippableExperiences, exceptionOnReadingRegistry))
            {
                return;
            }

            try
            {
                if (key != null)
                {
                    key.SetValue(c_firstRunExperienceRegValue, c_firstRunExperienceTrueString, RegistryValueKind.String);
                }
            }
            catch (System.Exception)
            {
            }

            // The result is ignored, so a failing skippable step has no further effect.
            RunFirstRunExperienceSet(m_skippableExperiences, exceptionOnReadingRegistry);
        }

        /// <summary>
        /// Runs, in array order, each experience whose ShouldRun returns true, and stops at the
        /// first whose Run returns false. It returns true when none failed, including when none
        /// ran.
        /// </summary>
        private bool RunFirstRunExperienceSet(IFirstRunExperience[] experienceSet, bool exceptionOnReadingRegistry)
        {
            foreach (IFirstRunExperience experience in experienceSet)
            {
                if (experience.ShouldRun(exceptionOnReadingRegistry))
                {
                    if (!experience.Run(m_ownerWindow))
                    {
                        return false; // failure to run experience
                    }
                }
            }
            return true; // all experiences returned true, regardless of whether one was run
        }
    }
}
