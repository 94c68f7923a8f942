using System;
using System.IO;
using System.Xml.Linq;
using TormeRa.Reader;
using TormeRa.Settings;
using Xunit;

namespace TormeRa.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void ReaderDisplaySettingsAreClampedSavedAndReadBack()
        {
            var fontSize = new FontSizeSetting { Setting = 100 };
            var marginSize = new MarginSizeSetting { Setting = -3 };
            var lineSpacing = new LineSpacingSetting { Setting = 2 };
            Assert.True(fontSize.IsSettingAtMax);
            Assert.True(marginSize.IsSettingAtMin);

            var saved = new XElement("userSettings");
            fontSize.Save(saved);
            marginSize.Save(saved);
            lineSpacing.Save(saved);

            var readFontSize = new FontSizeSetting();
            var readMarginSize = new MarginSizeSetting();
            var readLineSpacing = new LineSpacingSetting();
            readFontSize.Load(saved);
            readMarginSize.Load(saved);
            readLineSpacing.Load(saved);

            Assert.Equal(28, readFontSize.Setting);
            Assert.Equal(0, readMarginSize.MarginSize);
            Assert.Equal("line-height: 160%;", readLineSpacing.CreateCssString());
        }

        [Theory]
        [InlineData("29")]
        [InlineData("large")]
        public void UnreadableStoredSettingFallsBackToDefault(string stored)
        {
            var fontSize = new FontSizeSetting { Setting = 5 };
            fontSize.Load(new XElement("userSettings", new XElement("fontSize", stored)));

            Assert.Equal(0, fontSize.Setting);
        }

        [Fact]
        public void PersistentSettingsAreKeptAcrossANewInstance()
        {
            string filename = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            try
            {
                var settings = new PersistentSettings(filename);
                settings.LanvovexUserId = "reader@example.com";
                settings.LanvovexPassword = "s3cret-word";
                settings.LastZoomMode = ZoomModes.FitToWidth;
                byte[] key = settings.EncryptionKey;

                var reopened = new PersistentSettings(filename);
                Assert.Equal("reader@example.com", reopened.LanvovexUserId);
                Assert.DoesNotContain("s3cret-word", File.ReadAllText(filename));
                Assert.Equal("s3cret-word", reopened.LanvovexPassword);
                Assert.Equal(ZoomModes.FitToWidth, reopened.LastZoomMode);
                Assert.Equal(key, reopened.EncryptionKey);
                Assert.Equal(32, key.Length);
            }
            finally
            {
                File.Delete(filename);
            }
        }
    }
}
