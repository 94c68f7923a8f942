using System.Linq;
using System.Text;

namespace TormeRa.Settings
{
    /// <summary>
    /// Represents a specific definition for the Cascading Style Sheet file that the reader uses to display
    /// epub content.  Contains a definition of the CSS which can be written out into the CSS file.
    /// </summary>
    public class CssDefinition : ICssSetting
    {
        private readonly ICssSetting[] m_cssSettings;
        private readonly string m_definitionName;

        /// <summary>
        /// Create a definition with a definition name and one setting
        /// </summary>
        /// <param name="definitionName"></param>
        /// <param name="setting"></param>
        public CssDefinition(string definitionName, ICssSetting setting)
        {
            m_definitionName = definitionName;

            m_cssSettings = new ICssSetting[1];
            m_cssSettings[0] = setting;
        }

        /// <summary>
        /// Create a definition with a definition name and three settings
        /// </summary>
        /// <param name="definitionName"></param>
        /// <param name="firstSetting"></param>
        /// <param name="secondSetting"></param>
        /// <param name="thirdSetting"></param>
        public CssDefinition(string definitionName, ICssSetting firstSetting, ICssSetting secondSetting, ICssSetting thirdSetting)
        {
            m_definitionName = definitionName;

            m_cssSettings = new ICssSetting[3];
            m_cssSettings[0] = firstSetting;
            m_cssSettings[1] = secondSetting;
            m_cssSettings[2] = thirdSetting;
        }

        /// <summary>
        /// Returns true if any of the settings are non-default
        /// </summary>
        public bool IsCssStringNeeded
        {
            get { return m_cssSettings.Any(c => c.IsCssStringNeeded); }
        }

        /// <summary>
        /// Create a CSS string
        /// </summary>
        /// <returns></returns>
        public string CreateCssString()
        {
            if (!IsCssStringNeeded)
            {
                return string.Empty;
            }

            StringBuilder cssStringBuilder = new StringBuilder(1024);

            cssStringBuilder.Append(m_definitionName);
            cssStringBuilder.Append(" {" + "\n");

            foreach (ICssSetting cssSetting in m_cssSettings)
            {
                if (cssSetting.IsCssStringNeeded)
                {
                    cssStringBuilder.Append("    ");
                    cssStringBuilder.Append(cssSetting.CreateCssString());
                    cssStringBuilder.Append("\n");
                }
            }

            cssStringBuilder.Append("}" + "\n\n");

            return cssStringBuilder.ToString();
        }
    }
}
