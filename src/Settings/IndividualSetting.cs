using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace TormeRa.Settings
{
    /// <summary>
    /// Base of every user setting: a value with a default, kept in the user's settings file as one XML element
    /// named ElementName.  A setting left at its default is not written, so it follows the default.
    /// </summary>
    public abstract class IndividualSetting<T>
    {
        private T m_setting;
        private bool m_isSet;

        protected abstract T DefaultSetting { get; }
        protected abstract string ElementName { get; }
        protected abstract T ConvertFromString(string valueStr);
        protected abstract string ConvertToString(T value);

        /// <summary>
        /// Get/set the setting; until it is set, it is the default
        /// </summary>
        public virtual T Setting
        {
            get { return m_isSet ? m_setting : DefaultSetting; }
            set
            {
                m_setting = value;
                m_isSet = true;
            }
        }

        protected virtual bool IsDefaultValue(T value)
        {
            return EqualityComparer<T>.Default.Equals(value, DefaultSetting);
        }

        /// <summary>
        /// Only a setting changed from its default needs to be written into the style sheet (ICssSetting)
        /// </summary>
        public bool IsCssStringNeeded
        {
            get { return !IsDefaultValue(Setting); }
        }

        public void ResetToDefault()
        {
            Setting = DefaultSetting;
        }

        /// <summary>
        /// Read the setting from its element under settingsElement.  A missing or unreadable value leaves the default.
        /// </summary>
        public void Load(XElement settingsElement)
        {
            XElement element = settingsElement.Element(ElementName);
            if (element == null)
            {
                return;
            }

            try
            {
                Setting = ConvertFromString(element.Value);
            }
            catch (Exception)
            {
                ResetToDefault();
            }
        }

        /// <summary>
        /// Write the setting as an element under settingsElement, unless it is the default
        /// </summary>
        public void Save(XElement settingsElement)
        {
            if (!IsDefaultValue(Setting))
            {
                settingsElement.Add(new XElement(ElementName, ConvertToString(Setting)));
            }
        }
    }
}
