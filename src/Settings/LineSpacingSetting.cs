namespace TormeRa.Settings
{
    /// <summary>
    /// The line spacing of an ePub document: each step above or below the default adds or removes a fifth of a line
    /// </summary>
    public class LineSpacingSetting : IndividualRangeSetting, ICssSetting
    {
        private const int c_defaultLineHeightPercent = 120;
        private const int c_lineHeightStepPercent = 20;

        protected override int MaxValue
        {
            get { return 5; }
        }

        protected override int MinValue
        {
            get { return -2; }
        }

        protected override int DefaultSetting
        {
            get { return 0; }
        }

        protected override string ElementName
        {
            get { return "lineSpacing"; }
        }

        public string CreateCssString()
        {
            return "line-height: " + (c_defaultLineHeightPercent + Setting * c_lineHeightStepPercent) + "%;";
        }
    }
}
