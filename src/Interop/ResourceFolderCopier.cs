/*
 * Makes sure per-user copies of the user style sheet, the bundled fonts and the hyphenation
 * dictionaries exist, copying each missing file from AppSettings.ResourcesFolderPath.
 * CheckResourceFiles handles the style sheet first, then runs CheckResourceFolder once per
 * resource folder with that folder's fixed file list. Files already present are left untouched,
 * and every failure is logged rather than thrown, so one missing source file does not stop the
 * others.
 */
namespace TormeRa.Interop
{
    using System;
    using System.IO;

    using NLog;

    using TormeRa.Settings;

    internal class ResourceFolderCopier
    {
        private Logger log = LogManager.GetCurrentClassLogger();

        private const string c_fontsFolder = "fonts";
        private const string c_hyphenDictsFolder = "hyphenDicts";

        /// <summary>
        /// Names expected in the fonts subfolder of both source and destination; a file not listed
        /// here is never copied.
        /// </summary>
        private static readonly string[] s_fontsFiles = new string[]
        {
            "CourierStd-Bold.otf",
            "CourierStd-BoldOblique.otf",
            "CourierStd-Oblique.otf",
            "CourierStd.otf",
            "MinionPro-Bold.otf",
            "MinionPro-BoldIt.otf",
            "MinionPro-It.otf",
            "MinionPro-Regular.otf",
            "MyriadPro-Bold.otf",
            "MyriadPro-BoldIt.otf",
            "MyriadPro-It.otf",
            "MyriadPro-Regular.otf",
            "SymbolStd.otf"
        };

        private static readonly string[] s_hyphenDictFiles = new string[]
        {
            "hyph_de.dic",
            "hyph_en.dic",
            "hyph_es.dic",
            "hyph_fr.dic",
            "hyph_it.dic",
            "hyph_pt.dic"
        };

        public void CheckResourceFiles()
        {
            var commonDataFolderPath = AppSettings.ResourcesFolderPath;

            // Copies only when the user file is absent, so any edits already made to it are kept.
            if (!File.Exists(AppSettings.UserStylePath))
            {
                string userStyleCommonDataPath = Path.Combine(commonDataFolderPath, AppSettings.UserStyleFilename);
                try
                {
                    File.Copy(userStyleCommonDataPath, AppSettings.UserStylePath);
                }
                catch (Exception ex)
                {
                    this.log.Error(ex, "Exception while trying to copy the userStyle.css file.");
                }
            }

            this.CheckResourceFolder(commonDataFolderPath, c_fontsFolder, s_fontsFiles);
            this.CheckResourceFolder(commonDataFolderPath, c_hyphenDictsFolder, s_hyphenDictFiles);
        }

        private void CheckResourceFolder(string commonDataFolderPath, string folderName, string[] folderFiles)
        {
            // The destination is AppSettings.ResourcesPath plus the folder name, while sources
            // come from the common folder plus the same folder name.
            string localAppDataResourceFolder = Path.Combine(AppSettings.ResourcesPath, folderName);

            this.log.Debug("Verifying that required resources exist in {0}", localAppDataResourceFolder);
            if (!Directory.Exists(localAppDataResourceFolder))
            {
                try
                {
                    // If creation fails the error is only logged; each copy below then fails in
                    // turn and is logged separately.
                    Directory.CreateDirectory(localAppDataResourceFolder);
                }
                catch (Exception ex)
                {
                    this.log.Error(ex, "Exception trying to create resource folder " + localAppDataResourceFolder);
                }
            }

            foreach (string fileName in folderFiles)
            {
                string localAppDataFilePath = Path.Combine(localAppDataResourceFolder, fileName);
                if (!File.Exists(localAppDataFilePath))
                {
                    string commonDataFilePath = Path.Combine(commonDataFolderPath, folderName, fileName);
                    try
                    {
                        // File.Copy without overwrite throws if the target appeared meanwhile;
                        // that, like a missing source, is logged and the loop moves on.
                        File.Copy(commonDataFilePath, localAppDataFilePath);
                    }
                    catch (Exception ex)
                    {
                        this.log.Error(ex, "Exception while trying to copy the resource file " + commonDataFilePath);
                    }
                }
            }
        }
    }
}
