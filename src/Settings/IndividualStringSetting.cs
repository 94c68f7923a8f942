namespace TormeRa.Settings
{
    /// <summary>
    /// A setting held as a string, such as a color, a theme or a font family name
    /// </summary>
    public abstract class IndividualStringSetting : IndividualSetting<string>
    {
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
