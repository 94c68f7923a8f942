using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TormeRa.Pages;

namespace TormeRa.Settings
{
    /// <summary>
    /// This class represents a Font Family that normally resides in the Windows Font directory.
    /// Setting this in a user's settings overrides the normal CSS font.  The IsCssStringNeeded
    /// property tells us if we should care, or if we should ignore the string in settings.
    /// </summary>
    public class FontFamilySetting : IndividualStringSetting, ICssSetting
    {
        private const string c_defaultFontFamily = "Default";
        private const string c_cssFontName = "fennovan_reader_font";
        private static readonly Dictionary<string, IFont> s_fontDictionary;
        private static NLog.Logger log;

        /// <summary>
        /// Get the string that represents the Default font family setting
        /// </summary>
        public static string DefaultFontFamily
        {
            get { return c_defaultFontFamily; }
        }

        /// <summary>
        /// Get the default value
        /// </summary>
        protected override string DefaultSetting
        {
            get
            {
                return c_defaultFontFamily;
            }
        }

        /// <summary>
        /// Get the element name
        /// </summary>
        protected override string ElementName
        {
            get { return "fontFamily"; }
        }

        /// <summary>
        /// Get the name of the CSS font used by the reader
        /// </summary>
        private string CssFontName
        {
            get { return c_cssFontName; }
        }

        /// <summary>
        /// Get the array of fonts
        /// </summary>
        public static IFont[] Fonts
        {
            get { return s_fontDictionary.Select(k => k.Value).ToArray(); }
        }

        static FontFamilySetting()
        {
            log = NLog.LogManager.GetCurrentClassLogger();
            s_fontDictionary = new Dictionary<string, IFont>();
            DefaultFont defaultFont = new DefaultFont();
            s_fontDictionary.Add(defaultFont.Name, defaultFont);

            string windowsFontDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            string[] fontFiles = Directory.GetFiles(windowsFontDirectory, "*.?tf");
            log.Debug("Fonts initialization: Reading " + fontFiles.Length + " otf/ttf system fonts");
            

            //
            // Read each font file in the Windows Fonts directory, and add it to our dictionary.  Note that if
            // one exists with the same name more than once, we don't mind -- our dictionary will simply be updated
            // with records for each font.  Since each name is the same, it doesn't matter which one we eventually
            // go with.  This could lead to an invalid font in fact, but we just ignore attempts to load a bad font
            // file.
            //
            int failCount = 0;
            foreach (string scanFileName in fontFiles)
            {
                //
                // Every time we add a new font, we also add it to the CSS file so that it can be used.
                // For now, I will just use one Font Family name that is replicated for all new fonts added,
                // so that CSS only needs to refer to one name to test it out.
                //
                try {
                    TrueTypeFont ttf = new TrueTypeFont(scanFileName);
                    if (ttf.Style == TrueTypeFont.NormalValue && ttf.Weight == TrueTypeFont.NormalValue && !string.IsNullOrEmpty(AppSettings.ConvertFileToResUri(ttf.Uri.LocalPath)))
                    {
                        s_fontDictionary.Add(ttf.Name, ttf);
                    }
                } catch (Exception)
                {
                    failCount++;
                }
            }
            log.Debug("{0}/{1} fonts added ({2} bad fonts).", fontFiles.Length-failCount, fontFiles.Length, failCount);
        }

        public static void InitializeFonts()
        {
            // This method is only used to force a read of the fonts in the dictionary.  If we don't force
            // reading the fonts, then FontCssDefinition doesn't find the font we set with FontFamilySetting since
            // the dictionary hasn't been initialized yet.  Since initializing the fonts spawns a lot of file I/O,
            // we would like to do this only when the font is needed, but due to the current setting initializations
            // in the constructor which are waterfalling, we don't have a better way yet.
        }

        /// <summary>
        /// Create the definition(s) for the font family used in a document in CSS format
        /// </summary>
        /// <returns></returns>
        public string CreateFontFamilyDefinition()
        {
            if (!IsCssStringNeeded)
            {
                return string.Empty;
            }

            IFont font;
            if (!s_fontDictionary.TryGetValue(Setting, out font))
            {
                return string.Empty;
            }
            TrueTypeFont ttf = font as TrueTypeFont;
            if (ttf == null)
            {
                throw new InvalidDataException("We should only get a TrueTypeFont when trying to create a Font Family Definition in CSS.");
            }

            StringBuilder fontFamilyStringBuilder = new StringBuilder(1024*2);
            fontFamilyStringBuilder.Append("@font-face {" + "\n    font-family: ");
            fontFamilyStringBuilder.Append(CssFontName);
            fontFamilyStringBuilder.Append(";" + "\n    font-style: ");
            fontFamilyStringBuilder.Append(ttf.Style.ToLowerInvariant());
            fontFamilyStringBuilder.Append(";" + "\n    font-weight: ");
            fontFamilyStringBuilder.Append(ttf.Weight.ToLowerInvariant());
            fontFamilyStringBuilder.Append(";" + "\n    src: url(\"");
            fontFamilyStringBuilder.Append(AppSettings.ConvertFileToResUri(ttf.Uri.LocalPath));
            fontFamilyStringBuilder.Append("\"");
            fontFamilyStringBuilder.Append(");" + "\n}" + "\n\n");
            return fontFamilyStringBuilder.ToString();
        }

        /// <summary>
        /// Create the definition(s) for the font used in a document in CSS format
        /// </summary>
        /// <returns></returns>
        public string CreateCssString()
        {
            return "font-family: " + CssFontName + ";";
        }
    }
}
