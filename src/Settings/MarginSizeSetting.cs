namespace TormeRa.Settings
{
    /// <summary>
    /// The margin around the page of an ePub document, in steps of c_marginStep pixels
    /// </summary>
    public class MarginSizeSetting : IndividualRangeSetting
    {
        private const int c_marginStep = 20;

        protected override int MaxValue
        {
            get { return 5; }
        }

        protected override int MinValue
        {
            get { return 0; }
        }

        protected override int DefaultSetting
        {
            get { return 1; }
        }

        protected override string ElementName
        {
            get { return "marginSize"; }
        }

        /// <summary>
        /// Get the margin in pixels
        /// </summary>
        public int MarginSize
        {
            get { return Setting * c_marginStep; }
        }
    }
}
