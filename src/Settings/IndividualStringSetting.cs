namespace TormeRa.Settings
{
    /// <summary>
    /// A setting held as a string, such as a color, a theme or a font family name
    /// </summary>
    public abstract class IndividualStringSetting : IndividualSetting<string>
    {
        /// <summary>
        /// Only a setting changed from its default needs to be written into the style sheet
        /// </summary>
        public virtual bool IsCssStringNeeded
        {
            get { return !IsDefaultValue(Setting); }
        }

        protected override string ConvertFromString(string valueStr)
        {
            return valueStr;
        }

        protected override string ConvertToString(string value)
        {
            return value;
        }
    }
}
