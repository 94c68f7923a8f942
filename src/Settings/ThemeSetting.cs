using TormeRa.Pages;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TormeRa.Settings
{
    /// <summary>
    /// This class represents the user's preference for theme settings, which include color, background color, contrast,
    /// text size, etc.  Note that the change to 1.12 makes this class more specific for just foreground/background colors
    /// and nothing else.
    /// </summary>
    public class ThemeSetting : IndividualStringSetting
    {
        private const string c_defaultThemeNameResourceId = "DefaultThemeName";
        private static readonly string s_defaultThemeName;
        private static readonly Dictionary<string, ColorTheme> s_themeDictionary;
        private ColorTheme m_currentColorTheme;

        /// <summary>
        /// Get a list of ColorThemes
        /// </summary>
        public static ColorTheme[] ExistingThemes
        {
            get
            {
                return s_themeDictionary.Select(k => k.Value).ToArray();
            }
        }

        /// <summary>
        /// Get the default ColorTheme
        /// </summary>
        public static ColorTheme DefaultTheme
        {
            get { return s_themeDictionary[s_defaultThemeName]; }
        }

        /// <summary>
        /// Get the name of the default ColorTheme
        /// </summary>
        protected override string DefaultSetting
        {
            get { return s_defaultThemeName; }
        }

        /// <summary>
        /// Get the element name of this setting
        /// </summary>
        protected override string ElementName
        {
            get { return "theme"; }
        }

        /// <summary>
        /// Get the current ColorTheme
        /// </summary>
        public ColorTheme ColorTheme
        {
            get { return m_currentColorTheme; }
        }

        /// <summary>
        /// Set the name of the desired ColorTheme
        /// </summary>
        public override string Setting
        {
            get { return base.Setting; }
            set
            {
                ColorTheme theme;
                if (!s_themeDictionary.TryGetValue(value, out theme))
                {
                    throw new NotSupportedException("The given theme name is not supported by the current version of the program.");
                }

                m_currentColorTheme = theme;
                base.Setting = theme.Name;
            }
        }

        static ThemeSetting()
        {
            s_defaultThemeName = App.GetString(c_defaultThemeNameResourceId);

            //
            // Need to add new themes here, and also to the LanvovexResources.xaml file
            //
            s_themeDictionary = new Dictionary<string, ColorTheme>();
            s_themeDictionary.Add(App.GetString(c_defaultThemeNameResourceId),
                new ColorTheme(c_defaultThemeNameResourceId, "DefaultTextColor", "DefaultBackgroundColor"));
            s_themeDictionary.Add(App.GetString("BlackOnWhiteThemeName"),
                new ColorTheme("BlackOnWhiteThemeName", "BlackOnWhiteTextColor", "BlackOnWhiteTextBackgroundColor"));
            s_themeDictionary.Add(App.GetString("Cool01ThemeName"),
                new ColorTheme("Cool01ThemeName", "Cool01TextColor", "Cool01TextBackgroundColor"));
            s_themeDictionary.Add(App.GetString("Cool02ThemeName"),
                new ColorTheme("Cool02ThemeName", "Cool02TextColor", "Cool02TextBackgroundColor"));
            s_themeDictionary.Add(App.GetString("Cool03ThemeName"),
                new ColorTheme("Cool03ThemeName", "Cool03TextColor", "Cool03TextBackgroundColor"));
            s_themeDictionary.Add(App.GetString("Warm01ThemeName"),
                new ColorTheme("Warm01ThemeName", "Warm01TextColor", "Warm01TextBackgroundColor"));
            s_themeDictionary.Add(App.GetString("Warm02ThemeName"),
                new ColorTheme("Warm02ThemeName", "Warm02TextColor", "Warm02TextBackgroundColor"));
            s_themeDictionary.Add(App.GetString("Warm03ThemeName"),
                new ColorTheme("Warm03ThemeName", "Warm03TextColor", "Warm03TextBackgroundColor"));
            s_themeDictionary.Add(App.GetString("Warm04ThemeName"),
                new ColorTheme("Warm04ThemeName", "Warm04TextColor", "Warm04TextBackgroundColor"));
            s_themeDictionary.Add(App.GetString("Dark00ThemeName"),
                new ColorTheme("Dark00ThemeName", "Dark00TextColor", "Dark00TextBackgroundColor"));
            s_themeDictionary.Add(App.GetString("Dark01ThemeName"),
                new ColorTheme("Dark01ThemeName", "Dark01TextColor", "Dark01TextBackgroundColor"));
            s_themeDictionary.Add(App.GetString("Dark02ThemeName"),
                new ColorTheme("Dark02ThemeName", "Dark02TextColor", "Dark02TextBackgroundColor"));
            s_themeDictionary.Add(App.GetString("Dark03ThemeName"),
                new ColorTheme("Dark03ThemeName", "Dark03TextColor", "Dark03TextBackgroundColor"));
            s_themeDictionary.Add(App.GetString("Dark04ThemeName"),
                new ColorTheme("Dark04ThemeName", "Dark04TextColor", "Dark04TextBackgroundColor"));
            s_themeDictionary.Add(App.GetString("Dark05ThemeName"),
                new ColorTheme("Dark05ThemeName", "Dark05TextColor", "Dark05TextBackgroundColor"));
            s_themeDictionary.Add(App.GetString("Dark06ThemeName"),
                new ColorTheme("Dark06ThemeName", "Dark06TextColor", "Dark06TextBackgroundColor"));
            s_themeDictionary.Add(App.GetString("Dark07ThemeName"),
                new ColorTheme("Dark07ThemeName", "Dark07TextColor", "Dark07TextBackgroundColor"));
        }

        /// <summary>
        /// Create the ThemeSetting
        /// </summary>
        public ThemeSetting()
        {
            m_currentColorTheme = s_themeDictionary[DefaultSetting];
        }

        /// <summary>
        /// Given a ColorTheme name, return the ColorTheme associated with it
        /// </summary>
        /// <param name="themeName"></param>
        /// <returns></returns>
        public static ColorTheme FindTheme(string themeName)
        {
            ColorTheme colorTheme;
            if (!s_themeDictionary.TryGetValue(themeName, out colorTheme))
            {
                return null;
            }

            return colorTheme;
        }
    }
}
