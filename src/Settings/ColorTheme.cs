using TormeRa.Pages;
using System;
using System.Windows;
using System.Windows.Media;

namespace TormeRa.Settings
{
    /// <summary>
    /// This class represents a color theme, which is just a combination of background and foreground color, except
    /// for the name.  Note that there does not seem to be an easy way to set a resource's property from the
    /// ResourceDictionary, so we do it by hand.
    /// </summary>
    public class ColorTheme
    {
        //
        // The first 3 characters of a color string represent the alpha channel, which we do not care about.
        // So we just ignore it.
        //
        private const int c_colorStringPrefixLength = 3;

        private readonly string m_name;
        private readonly Color m_foregroundColor;
        private readonly Color m_backgroundColor;

        /// <summary>
        /// Get the name of this theme
        /// </summary>
        public string Name
        {
            get { return m_name; }
        }

        /// <summary>
        /// Get the foreground color of this theme
        /// </summary>
        public Color ForegroundColor
        {
            get { return m_foregroundColor; }
        }

        /// <summary>
        /// Get the foreground color of this theme as a SolidColorBrush
        /// </summary>
        public SolidColorBrush ForegroundColorBrush
        {
            get { return new SolidColorBrush(ForegroundColor); }
        }

        /// <summary>
        /// Get the foreground color of this theme (as a color string)
        /// </summary>
        public string ForegroundColorString
        {
            get { return ConvertColorToString(ForegroundColor); }
        }

        /// <summary>
        /// Get the background color of this theme
        /// </summary>
        public Color BackgroundColor
        {
            get { return m_backgroundColor; }
        }

        /// <summary>
        /// Get the background color of this theme as a SolidColorBrush
        /// </summary>
        public SolidColorBrush BackgroundColorBrush
        {
            get { return new SolidColorBrush(BackgroundColor); }
        }

        /// <summary>
        /// Get the background color of this theme (as a color string)
        /// </summary>
        public string BackgroundColorString
        {
            get { return ConvertColorToString(BackgroundColor); }
        }

        /// <summary>
        /// Create a ColorTheme
        /// </summary>
        /// <param name="nameResourceId">The X:Key for the name.  Must be unique!</param>
        /// <param name="foregroundColorResourceId">The X:Key for the foreground color.  Must be unique!</param>
        /// <param name="backgroundColorResourceId">The X:Key for the background color.  Must be unique!</param>
        public ColorTheme(string nameResourceId, string foregroundColorResourceId, string backgroundColorResourceId)
        {
            m_name = App.GetString(nameResourceId);
            m_foregroundColor = GetColorResource(foregroundColorResourceId);
            m_backgroundColor = GetColorResource(backgroundColorResourceId);
        }

        private Color GetColorResource(string resourceId)
        {
            object resourceObj = Application.Current.FindResource(resourceId);
            if (resourceObj == null || !(resourceObj is Color))
            {
                throw new ArgumentException("The resource ID given does not point to a valid color.");
            }

            return (Color) resourceObj;
        }

        /// <summary>
        /// Convert the given color to a color string (used in CSS files)
        /// </summary>
        /// <param name="color"></param>
        /// <returns></returns>
        private string ConvertColorToString(Color color)
        {
            //
            // WPF Color objects convert to a string in the format #AARRGGBB, while Drawing Color objects convert
            // to a string in the format #RRGGBB.  We need ColorStrings to be in the latter format and not the former.
            // So we do our own converting.
            //
            return color.ToString().Remove(0, c_colorStringPrefixLength);
        }
    }
}
