using System;
using System.IO;
using System.Xml.Linq;

namespace TormeRa.Settings
{
    /// <summary>
    /// The user's reader display settings, read from an XML file when first used and written by Save()
    /// </summary>
    public class UserSettings
    {
        private const string c_filename = "UserSettings.xml";
        private const string c_rootElementName = "userSettings";

        private static readonly Lazy<UserSettings> s_instance =
            new Lazy<UserSettings>(() => new UserSettings(Path.Combine(AppSettings.DataPath, c_filename)));
        private static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        private readonly string m_filename;

        public static UserSettings Instance
        {
            get { return s_instance.Value; }
        }

        public IndividualBooleanSetting NightModeSetting { get; } = new IndividualBooleanSetting("nightMode", false);
        public IndividualBooleanSetting SepiaModeSetting { get; } = new IndividualBooleanSetting("sepiaMode", false);
        public ColorSetting BackgroundColorSetting { get; } = new ColorSetting(true);
        public ColorSetting ForegroundColorSetting { get; } = new ColorSetting(false);
        public FontFamilySetting FontFamilySetting { get; } = new FontFamilySetting();
        public FontSizeSetting FontSizeSetting { get; } = new FontSizeSetting();
        public MarginSizeSetting MarginSizeSetting { get; } = new MarginSizeSetting();
        public LineSpacingSetting LineSpacingSetting { get; } = new LineSpacingSetting();
        public TextAlignmentSetting TextAlignmentSetting { get; } = new TextAlignmentSetting();
        public ThemeSetting ThemeSetting { get; } = new ThemeSetting();

        /// <summary>
        /// Open the settings kept in the given file
        /// </summary>
        private UserSettings(string filename)
        {
            m_filename = filename;
            if (!File.Exists(filename))
            {
                return;
            }

            try
            {
                XElement settings = XElement.Load(filename);
                NightModeSetting.Load(settings);
                SepiaModeSetting.Load(settings);
                BackgroundColorSetting.Load(settings);
                ForegroundColorSetting.Load(settings);
                FontFamilySetting.Load(settings);
                FontSizeSetting.Load(settings);
                MarginSizeSetting.Load(settings);
                LineSpacingSetting.Load(settings);
                TextAlignmentSetting.Load(settings);
                ThemeSetting.Load(settings);
            }
            catch (Exception ex)
            {
                log.Error(ex, "Cannot read the settings file " + filename);
            }
        }

        public void Save()
        {
            XElement settings = new XElement(c_rootElementName);
            NightModeSetting.Save(settings);
            SepiaModeSetting.Save(settings);
            BackgroundColorSetting.Save(settings);
            ForegroundColorSetting.Save(settings);
            FontFamilySetting.Save(settings);
            FontSizeSetting.Save(settings);
            MarginSizeSetting.Save(settings);
            LineSpacingSetting.Save(settings);
            TextAlignmentSetting.Save(settings);
            ThemeSetting.Save(settings);

            try
            {
                settings.Save(m_filename);
            }
            catch (Exception ex)
            {
                log.Error(ex, "Cannot write the settings file " + m_filename);
            }
        }
    }
}
