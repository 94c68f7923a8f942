using System.IO;
using System.Text;
using System.Windows.Media;

namespace TormeRa.Settings
{
    /// <summary>
    /// This class represents a True Type Font present on the client computer
    /// </summary>
    public class TrueTypeFont : IFont
    {
        private const string c_normalValue = "normal";
        private const int c_appleTtf = 0x74727565; // 'true'
        private const int c_windowsTtf = 0x00010000;
        private const int c_otfFont = 0x4F54544F; // 'OTTO'

        private readonly string m_style;
        private readonly string m_weight;
        private readonly string m_family;
        private readonly string m_name;
        private readonly System.Uri m_uri;
        private readonly FontFamily m_fontFamily;

        /// <summary>
        /// To compare legitimate values for styles and weights, compare against this "normal" value
        /// </summary>
        public static string NormalValue
        {
            get { return c_normalValue; }
        }

        /// <summary>
        /// Get/set the font style.  Contrast to normal styles for checking for bad font settings, such as italic.
        /// </summary>
        public string Style
        {
            get { return m_style; }
        }

        /// <summary>
        /// Get/set the font weight.  Contrast to normal weights for checking for bad font settings, such as bold.
        /// </summary>
        public string Weight
        {
            get { return m_weight; }
        }

        /// <summary>
        /// Get the family name of the font
        /// </summary>
        public string Family
        {
            get { return m_family; }
        }

        /// <summary>
        /// Get the name of this font, suitable for displaying to user through GUI
        /// </summary>
        public string Name
        {
            get { return m_name; }
        }

        /// <summary>
        /// Get the URI containing the font's file path
        /// </summary>
        public System.Uri Uri
        {
            get { return m_uri; }
        }

        /// <summary>
        /// Get the display size of this font for fonts in display mode
        /// </summary>
        public double DisplaySize
        {
            get { return 16d; }// larger font size to make it more readable
        }

        /// <summary>
        /// Get the FontFamily object containing the FontFamily of this font
        /// </summary>
        public FontFamily FontFamily
        {
            get { return m_fontFamily; }
        }

        /// <summary>
        /// Construct a TrueTypeFont object given a file path
        /// </summary>
        /// <param name="filename"></param>
        public TrueTypeFont(string filename)
        {
            UTF8Encoding encoding = new UTF8Encoding();
            if (!System.Uri.TryCreate(filename, System.UriKind.Absolute, out m_uri))
            {
                throw new InvalidDataException("Must pass a valid filename for a True Type Font.");
            }

            //
            // Load the font file as a stream, then read the first 4 bytes to see if this is really a ttf file
            //
            using (FileStream fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                using (BinaryReader binaryReader = new BinaryReader(fileStream))
                {
                    int fontVersion = ReadDword(binaryReader);
                    if (fontVersion != c_appleTtf && fontVersion != c_windowsTtf && fontVersion != c_otfFont)
                    {
                        throw new InvalidDataException("The file is not a True Type or OpenType font.");
                    }

                    //
                    // Read the table information of the Font file
                    //
                    int tables = ReadWord(binaryReader);
                    /* searchRange = */ ReadWord(binaryReader);
                    /* entrySelector = */ ReadWord(binaryReader);
                    /* rangeShift = */ ReadWord(binaryReader);

                    for (int f = 0; f < tables; f++)
                    {
                        int tag = ReadDword(binaryReader);
                        ReadDword(binaryReader); // checksum
                        int offset = ReadDword(binaryReader);
                        int length = ReadDword(binaryReader);

                        //
                        // Look at the name table for additional information
                        //
                        if (tag == 0x6E616D65) // 'name'
                        {
                            byte[] table = new byte[length];
                            long directoryPosition = fileStream.Position;
                            fileStream.Seek(offset, SeekOrigin.Begin);
                            binaryReader.Read(table, 0, table.Length);
                            fileStream.Seek(directoryPosition, SeekOrigin.Begin);

                            int count = GetWord(table, 2);
                            int stringOffset = GetWord(table, 4);

                            for (int n = 0; n < count; n++)
                            {
                                int nameOffset = n * 12 + 6;
                                int platformId = GetWord(table, nameOffset);

                                int nameId = GetWord(table, nameOffset + 6);
                                //
                                // style name (italic, bold, normal, etc)
                                //
                                if ((nameId == 2) && (platformId == 1))
                                {
                                    int nameSize = GetWord(table, nameOffset + 8);
                                    int nameStart = GetWord(table, nameOffset + 10);

                                    nameStart += stringOffset;
                                    if ((nameStart >= 0) && ((nameStart + nameSize) <= table.Length))
                                    {
                                        string subType = encoding.GetString(table, nameStart, nameSize);
                                        m_style = GetFontStyle(subType);
                                        m_weight = GetFontWeight(subType);
                                    }
                                }

                                //
                                // font family which contains style, such as Lucinda Console
                                //
                                if ((nameId == 1) && (platformId == 1))
                                {
                                    int nameSize = GetWord(table, nameOffset + 8);
                                    int nameStart = GetWord(table, nameOffset + 10);
                                    nameStart += stringOffset;
                                    if ((nameStart >= 0) && ((nameStart + nameSize) <= table.Length))
                                    {
                                        m_family = encoding.GetString(table, nameStart, nameSize);
                                    }
                                }

                                //
                                // The human-readable name
                                //
                                if ((nameId == 4) && (platformId == 1))
                                {
                                    int nameSize = GetWord(table, nameOffset + 8);
                                    int nameStart = GetWord(table, nameOffset + 10);
                                    nameStart += stringOffset;
                                    if ((nameStart >= 0) && ((nameStart + nameSize) <= table.Length))
                                    {
                                        m_name = encoding.GetString(table, nameStart, nameSize);
                                    }
                                }
                            }
                        }
                    }
                    if (string.IsNullOrEmpty(m_family) || m_family.Trim().Length < 1)
                    {
                        if (string.IsNullOrEmpty(m_name) || m_name.Trim().Length < 1)
                        {
                            m_name = Path.GetFileNameWithoutExtension(filename);
                        }
                        m_family = m_name;
                    }
                }
            }

            m_fontFamily = new FontFamily(m_uri, m_family);
        }

        //
        // Methods for reading the binary data in the Font file
        //
        private int ReadWord(BinaryReader reader)
        {
            byte byteA = reader.ReadByte();
            byte byteB = reader.ReadByte();

            return (byteA << 8) | byteB;
        }

        private int ReadDword(BinaryReader reader)
        {
            byte byteA = reader.ReadByte();
            byte byteB = reader.ReadByte();
            byte byteC = reader.ReadByte();
            byte byteD = reader.ReadByte();

            return (byteA << 24) | (byteB << 16) | (byteC << 8) | byteD;
        }

        private int GetWord(byte[] array, int offset)
        {
            int byteA = array[offset] & 0xFF;
            int byteB = array[offset + 1] & 0xFF;

            return (byteA << 8) | byteB;
        }
        
        private string GetFontStyle(string subType)
        {
            if (string.IsNullOrEmpty(subType)) {
                return c_normalValue;
            }

            if (subType.ToLowerInvariant().Contains("italic")) {
				return "italic";
			}

			if (subType.ToLowerInvariant().Contains("oblique")) {
				return "oblique";
			}

			return c_normalValue;
        }

        private string GetFontWeight(string subType)
        {
            if (string.IsNullOrEmpty(subType))
            {
                return c_normalValue;
            }

            if (subType.ToLowerInvariant().Contains("bold"))
            {
                return "bold";
            }

            if (subType.ToLowerInvariant().Contains("100"))
            {
                return "100";
            }

            if (subType.ToLowerInvariant().Contains("200"))
            {
                return "200";
            }

            if (subType.ToLowerInvariant().Contains("300"))
            {
                return "300";
            }

            if (subType.ToLowerInvariant().Contains("400"))
            {
                return "400";
            }

            if (subType.ToLowerInvariant().Contains("500"))
            {
                return "500";
            }

            if (subType.ToLowerInvariant().Contains("600"))
            {
                return "600";
            }

            if (subType.ToLowerInvariant().Contains("700"))
            {
                return "700";
            }

            if (subType.ToLowerInvariant().Contains("800"))
            {
                return "800";
            }

            if (subType.ToLowerInvariant().Contains("900"))
            {
                return "900";
            }

            return c_normalValue;
        }
    }
}
