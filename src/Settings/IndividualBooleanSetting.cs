using System;
using System.Xml;

namespace TormeRa.Settings
{
    /// <summary>
    /// This class represents a setting where one has two choices, either yes or no, e.g. "Use Justified Text?"
    /// </summary>
    public class IndividualBooleanSetting : IndividualSetting<bool>
    {
        private readonly string m_elementName;
        private readonly bool m_defaultSetting;

        /// <summary>
        /// Get the default setting for this boolean setting
        /// </summary>
        protected override bool DefaultSetting
        {
            get { return m_defaultSetting; }
        }

        /// <summary>
        /// Get the XML element name in which we store this setting
        /// </summary>
        protected override string ElementName
        {
            get { return m_elementName; }
        }

        /// <summary>
        /// Create an IndividualBooleanSetting.  This class does not assume a default setting for the "Yes" or "No"
        /// choice of the setting, since it can be either.  Note that the setting is set to the default in the constructor.
        /// </summary>
        /// <param name="elementName"></param>
        /// <param name="defaultSetting"></param>
        public IndividualBooleanSetting(string elementName, bool defaultSetting)
        {
            m_elementName = elementName;
            m_defaultSetting = defaultSetting;
        }

        protected override bool IsDefaultValue(bool value)
        {
            return value == DefaultSetting;
        }

        /// <summary>
        /// Convert a string into a bool value.  Throws a FormatException exception if the string is incorrect.  Note that since
        /// Booleans might be extended to do contrast in the future (llight, lighter, dark, darker, etc), we just ignore any input that isn't recognized and go with the default.
        /// </summary>
        /// <param name="valueStr">The input string</param>
        /// <returns>The boolean value</returns>
        protected override bool ConvertFromString(string valueStr)
        {
            return XmlConvert.ToBoolean(valueStr);
        }

        protected override string ConvertToString(bool value)
        {
            return XmlConvert.ToString(value);
        }
    }
}
