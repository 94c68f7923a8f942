using TormeRa.Infractructure.ExternalActivation;
using Xunit;

namespace TormeRa.Tests
{
    public class ExternalActivationParserTests
    {
        [Fact]
        public void ReadLinksBecomeVoucherBookOrIdentifierActivations()
        {
            var acsm = Assert.IsType<ExternalActivationAcsm>(ExternalActivationParser.Parser("tormera://read?url=https%3A%2F%2Fshop.test%2Fbook.ACSM&page=12"));
            Assert.Equal("https://shop.test/book.ACSM", acsm.Url);
            Assert.Equal(12, acsm.ExternalActivationLocation.Page);

            var book = Assert.IsType<ExternalActivationUrl>(ExternalActivationParser.Parser("tormera://read?url=https%3A%2F%2Fshop.test%2Fbook.epub&location=%2F6%2F4"));
            Assert.Equal("/6/4", book.ExternalActivationLocation.Location);

            var id = Assert.IsType<ExternalActivationIdentifier>(ExternalActivationParser.Parser("tormera://read?identifier=42"));
            Assert.Equal(42, id.Identifier);
            Assert.Null(id.ExternalActivationLocation);
        }

        [Theory]
        [InlineData("tormera://open?identifier=42")]
        [InlineData("http://read?identifier=42")]
        [InlineData("tormera://read?identifier=abc")]
        [InlineData("tormera://read")]
        [InlineData("not a uri")]
        public void InvalidLinksGiveNothing(string link)
        {
            Assert.Null(ExternalActivationParser.Parser(link));
        }

        [Fact]
        public void ResourceIdIsReadFromTheVoucherUrl()
        {
            Assert.Equal("urn:uuid:1", ExternalActivationParser.GetResourceIdFromUrl("https://shop.test/get.acsm?resid=urn%3Auuid%3A1"));
        }
    }
}
