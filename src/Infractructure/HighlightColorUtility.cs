/*
 * Supplies highlight colours: a fixed colour for selections and a parsed HTML colour for
 * annotations. A helper also lightens a hex colour string by blending each channel 30 percent
 * toward white.
 */
using System;
using System.Drawing;
using TormeRa.Interop;

namespace TormeRa.Infractructure
{
    public static class HighlightColorUtility
    {
        private const double AnnotationAlphaReduction = 0.3;
        public const string LanvovexHighlightYellowColor = "#FFC400";
        public const string LanvovexHighlightGreenColor = "#8FCA45";
        public const string LanvovexHighlightBlueColor = "#82CCFD";
        public const string LanvovexHighlightPinkColor = "#EA3896";
        public const string LanvovexHighlightPurpleColor = "#6E3391";
        /// <summary>
        /// The alpha is 0, so this colour is fully transparent whatever its RGB channels hold.
        /// </summary>
        private static readonly Color SelectionColor = Color.FromArgb(0, 255, 245, 178);

        public static Color GetColor(HighlightType highlightType, string highlightColor = LanvovexHighlightYellowColor)
        {
            Color color;

            switch (highlightType)
            {
                case HighlightType.Selection:
                    color = SelectionColor;
                    break;
                case HighlightType.Annotation:
                    // ColorTranslator.FromHtml parses forms such as "#FFC400"; with no argument
                    // the yellow highlight is used.
                    color = ColorTranslator.FromHtml(highlightColor);
                    break;
                default:
                    // Any other highlight type is rejected.
                    throw new ArgumentOutOfRangeException(nameof(highlightType));
            }

            return color;
        }

        /// <summary>
        /// Moves each channel 30 percent of the way toward 255 and returns an opaque "#FFRRGGBB"
        /// string. A null or empty input returns an empty string.
        /// </summary>
        public static string Add30PercentAlphaBlendingInColor(string color)
        {
            var xaml = string.Empty;
            if (!string.IsNullOrEmpty(color))
            {
                // A 9-character value is read as "#AARRGGBB" and its alpha pair is ignored. Any
                // other length is read as "#RRGGBB".
                var isAlphaIncluded = color.Length == 9;

                var red = Convert.ToInt32(color.Substring(isAlphaIncluded ? 3 : 1, 2), 16);
                var green = Convert.ToInt32(color.Substring(isAlphaIncluded ? 5 : 3, 2), 16);
                var blue = Convert.ToInt32(color.Substring(isAlphaIncluded ? 7 : 5, 2), 16);

                // Example: red 0x00 becomes (255 - 0) * 0.3 + 0 = 76.5, which the int cast
                // truncates to 76 (0x4C); 0xFF stays 255.
                var blendRed = ((byte.MaxValue - red) * AnnotationAlphaReduction) + red;
                var blendGreen = ((byte.MaxValue - green) * AnnotationAlphaReduction) + green;
                var blendBlue = ((byte.MaxValue - blue) * AnnotationAlphaReduction) + blue;

                xaml = $"#FF{(int)blendRed:X2}{(int)blendGreen:X2}{(int)blendBlue:X2}";
            }

            return xaml;
        }
    }
}
