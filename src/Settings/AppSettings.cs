using System;
using System.Globalization;
using System.IO;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using TormeRa.Lanvovex;

namespace TormeRa.Settings
{
    /// <summary>
    /// The folders the program keeps its data in, under the user's local application data
    /// (AppData\Local\Lanvovex\Reader) and documents (Documents\Lanvovex Documents). Each folder is created
    /// when it is asked for and missing.
    /// </summary>
    public static class AppSettings
    {
        private const string c_companyFolder = "Lanvovex";
        private const string c_productFolder = "Reader";
        private const string c_documentsFolder = "Lanvovex Documents";
        private const string c_userStyleFilename = "userStyle.css";
        private const string c_registryKey = @"Software\Lanvovex\Reader";

        /// <summary>
        /// The root of the program's data: AppData\Local\Lanvovex\Reader
        /// </summary>
        internal static string DataPath
        {
            get
            {
                return GetFolder(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    c_companyFolder, c_productFolder));
            }
        }

        public static string ContentRecordsPath
        {
            get { return GetDataFolder("ContentRecords"); }
        }

        public static string ExtraRecordsPath
        {
            get { return GetDataFolder("ExtraRecords"); }
        }

        public static string CoversPath
        {
            get { return GetDataFolder("Covers"); }
        }

        public static string CloudCachePath
        {
            get { return GetDataFolder("CloudCache"); }
        }

        public static string EpubPageNamesPath
        {
            get { return GetDataFolder("EpubPageNames"); }
        }

        public static string AnnotationsPath
        {
            get { return GetDataFolder("Annotations"); }
        }

        public static string ReferencesPath
        {
            get { return GetDataFolder("References"); }
        }

        public static string EventsPath
        {
            get { return GetDataFolder("Events"); }
        }

        public static string TemporaryPath
        {
            get { return GetDataFolder("Temp"); }
        }

        public static string LoggingFolderPath
        {
            get { return GetDataFolder("Logs"); }
        }

        /// <summary>
        /// The user's copy of the reading engine's resources (fonts, hyphenation dictionaries, user style sheet)
        /// </summary>
        public static string ResourcesPath
        {
            get { return GetDataFolder("Resources"); }
        }

        /// <summary>
        /// The books the user reads: Documents\Lanvovex Documents
        /// </summary>
        public static string DocumentsPath
        {
            get
            {
                return GetFolder(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), c_documentsFolder));
            }
        }

        /// <summary>
        /// The resources installed with the program, copied to ResourcesPath on start
        /// </summary>
        public static string ResourcesFolderPath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources"); }
        }

        /// <summary>
        /// Other files installed with the program (the EULA)
        /// </summary>
        public static string ExtraCommonFilesFolder
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        public static string UserStyleFilename
        {
            get { return c_userStyleFilename; }
        }

        /// <summary>
        /// The style sheet the reading engine applies to EPUB documents, written from the user's settings
        /// </summary>
        public static string UserStylePath
        {
            get { return Path.Combine(ResourcesPath, c_userStyleFilename); }
        }

        /// <summary>
        /// Load one of the images shipped in the program's Assets folder
        /// </summary>
        public static BitmapImage GetBitmapFromAssets(string fileName)
        {
            BitmapImage bitmap = new BitmapImage(new Uri("pack://application:,,,/TormeRa;component/Assets/" + fileName, UriKind.Absolute));
            bitmap.Freeze();
            return bitmap;
        }

        public static string ConvertDateTimeToFormattedString(DateTime dateTime)
        {
            return dateTime.ToString("g", CultureInfo.CurrentCulture);
        }

        public static long? ConvertDateTimeToUnixTimestamp(DateTime utcNow)
        {
            return Epoch.ToEpoch(utcNow);
        }

        /// <summary>
        /// Convert a local file path into the res:/// form the reading engine takes in style sheets; empty when
        /// the path is not a full path.
        /// </summary>
        public static string ConvertFileToResUri(string localPath)
        {
            if (string.IsNullOrEmpty(localPath) || !Path.IsPathRooted(localPath))
            {
                return string.Empty;
            }

            return "res:///" + localPath.Replace('\\', '/').TrimStart('/');
        }

        /// <summary>
        /// The program's key under HKEY_CURRENT_USER, created when missing
        /// </summary>
        public static RegistryKey GetAppRegistrykey()
        {
            return Registry.CurrentUser.CreateSubKey(c_registryKey);
        }

        private static string GetDataFolder(string folderName)
        {
            return GetFolder(Path.Combine(DataPath, folderName));
        }

        private static string GetFolder(string path)
        {
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
