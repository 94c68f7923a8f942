using System;

namespace TormeRa.Settings
{
    /// <summary>
    /// The alignment of the paragraphs of an ePub document; Default keeps the document's own
    /// </summary>
    public class TextAlignmentSetting : IndividualSetting<TextAlignment>, ICssSetting
    {
        protected override TextAlignment DefaultSetting
        {
            get { return TextAlignment.Default; }
        }

        protected override string ElementName
        {
            get { return "textAlignment"; }
        }

        protected override TextAlignment ConvertFromString(string valueStr)
        {
            TextAlignment value = (TextAlignment)Enum.Parse(typeof(TextAlignment), valueStr);
            if (!Enum.IsDefined(typeof(TextAlignment), value))
            {
                throw new FormatException("Unknown text alignment: " + valueStr);
            }

            return value;
        }

        protected override string ConvertToString(TextAlignment value)
        {
            return value.ToString();
        }

        public string CreateCssString()
        {
            return "text-align: " + Setting.ToString().ToLowerInvariant() + ";";
        }
    }
}
