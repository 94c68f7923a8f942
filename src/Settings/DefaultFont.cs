using System.Windows;
using System.Windows.Media;

namespace TormeRa.Settings
{
    /// <summary>
    /// The first choice of the font list: the fonts the document itself asks for
    /// </summary>
    public class DefaultFont : IFont
    {
        public string Name
        {
            get { return FontFamilySetting.DefaultFontFamily; }
        }

        public double DisplaySize
        {
            get { return 16d; }
        }

        public FontFamily FontFamily
        {
            get { return SystemFonts.MessageFontFamily; }
        }
    }
}
