using System;
using System.Globalization;
using System.IO;
using System.Windows.Media;

namespace TormeRa.Settings
{
    /// <summary>
    /// Represents a color, either for foreground or background
    /// </summary>
    public class ColorSetting : IndividualStringSetting, ICssSetting
    {
        private const int c_minimumColorValue = 0x000000;
        private const int c_maximumColorValue = 0xFFFFFF;

        private bool m_isBackgroundColor;

        /// <summary>
        /// Get the default color
        /// </summary>
        protected override string DefaultSetting
        {
            get
            {
                if (m_isBackgroundColor) {
					return ThemeSetting.DefaultTheme.BackgroundColorString;
				} else {
					return ThemeSetting.DefaultTheme.ForegroundColorString;
				}
            }
        }

        /// <summary>
        /// Get the element name in the XML settings for this setting
        /// </summary>
        protected override string ElementName
        {
            get { return (m_isBackgroundColor ? "backgroundColor" : "foregroundColor"); }
        }

        /// <summary>
        /// Set/get the setting by color
        /// </summary>
        public override string Setting
        {
            get { return base.Setting; }
            set
            {
                // Throws if the string is not a valid color
                ConvertStringToColorInt(value);

                base.Setting = value;
            }
        }

        /// <summary>
        /// Get the color as a WPF Color object
        /// </summary>
        public Color Color
        {
			get {
				System.Drawing.Color dotNetColor = System.Drawing.Color.FromArgb(ConvertStringToColorInt(Setting));
				return Color.FromRgb(dotNetColor.R, dotNetColor.G, dotNetColor.B);
			}
        }

        /// <summary>
        /// Construct a ColorSetting.  Note it sets the default in the constructor.
        /// </summary>
        /// <param name="isBackgroundColor"></param>
        public ColorSetting(bool isBackgroundColor)
        {
            m_isBackgroundColor = isBackgroundColor;
            Setting = DefaultSetting;
        }

        private static int ConvertStringToColorInt(string colorStr)
        {
            int colorInt;
            if (!Int32.TryParse(colorStr, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out colorInt))
            {
                throw new InvalidDataException("This string is not a valid Int32 for a RGB color.");
            }

            if (colorInt < c_minimumColorValue || colorInt > c_maximumColorValue)
            {
                throw new InvalidDataException("This Int32 is not a valid RBG color.");
            }

            return colorInt;
        }

        public static bool IsValidColor(string colorStr)
        {
            try
            {
                ConvertStringToColorInt(colorStr);
                return true;
            }
            catch (InvalidDataException)
            {
                return false;
            }
        }

        public string CreateCssString()
        {
            string cssStr;
            if (m_isBackgroundColor)
            {
                cssStr = "background-color: #" + Setting + ";";
            }
            else
            {
                cssStr = "color: #" + Setting + ";";
            }

            return cssStr;
        }
    }
}
