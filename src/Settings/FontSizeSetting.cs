namespace TormeRa.Settings
{
    /// <summary>
    /// This class represents the preference of the user to have the font size either
    /// smaller (in the MinValue direction) or larger (in the MaxValue direction) than
    /// the default font size set by the reader
    /// </summary>
    public class FontSizeSetting : IndividualRangeSetting
    {
        protected override int MaxValue
        {
			get { return 28; }
        }

		protected override int MinValue
        {
			get { return -4; }
        }

        protected override int DefaultSetting
        {
            get { return 0; }
        }

        protected override string ElementName
        {
            get { return "fontSize"; }
        }
    }
}
