using System;
using System.IO;

namespace TormeRa.Settings
{
    /// <summary>
    /// This class represents a setting in which the user has a range of values determining the current setting.
    /// Notably, changing the current setting displayed to the user would make an impact, and we need to actually change the display to reflect changes
    /// in our settings.
    /// </summary>
    public abstract class IndividualRangeSetting : IndividualSetting<int>
    {
        protected abstract int MaxValue { get; }
        protected abstract int MinValue { get; }

        /// <summary>
        /// Determine if this setting has reached its maximum
        /// </summary>
        public bool IsSettingAtMax
        {
            get { return (Setting == MaxValue); }
        }

        /// <summary>
        /// Determine if this setting has reached its minimum
        /// </summary>
        public bool IsSettingAtMin
        {
            get { return (Setting == MinValue); }
        }

        /// <summary>
        /// Get/set the setting.  If the value provided is too high or low, it is replaced with the legal max or min.
        /// </summary>
        public override int Setting
        {
            get { return base.Setting; }
            set
            {
                if (value < MinValue)
                {
                    //
                    // Don't touch the stack, it's too low
                    //
                    base.Setting = MinValue;
                }
                else if (value > MaxValue)
                {
                    //
                    // Don't fly too close to the sky, Icarus
                    //
                    base.Setting = MaxValue;
                }
                else
                {
                    //
                    // The setting is just right
                    //
                    base.Setting = value;
                }
            }
        }

        protected override bool IsDefaultValue(int value)
        {
            return value == DefaultSetting;
        }
        
        /// <summary>
        /// Converts a string to an int value, throws InvalidDataException if a bad string is used.
        /// </summary>
        /// <param name="valueStr">The string input for this setting</param>
        /// <returns>Integer value of this setting</returns>
        protected override int ConvertFromString(string valueStr)
        {
            int value;
            if (!Int32.TryParse(valueStr, out value))
            {
                throw new InvalidDataException("IndividualRangeSetting requires an integer value");
            }

            if (value < MinValue || value > MaxValue)
            {
                throw new InvalidDataException(String.Format(
                    "This IndividualRangeSetting requires a value between {0} and {1}, inclusive.", MinValue,
                    MaxValue));
            }

            return value;
        }

        protected override string ConvertToString(int value)
        {
            return value.ToString();
        }

        /// <summary>
        /// For child classes that don't wish to specify the min and max values as compile-time constants
        /// </summary>
        protected IndividualRangeSetting()
        {
        }
    }
}
