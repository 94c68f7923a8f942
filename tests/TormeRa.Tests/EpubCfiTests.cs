using TormeRa.Infractructure;
using Xunit;

namespace TormeRa.Tests
{
    public class EpubCfiTests
    {
        [Fact]
        public void ParsesStepsOffsetsAndIndirection()
        {
            var nodes = new EpubCfi("/6/4!/4/10:12").getNodes();

            Assert.Equal(new[] { 6, 4, 4, 10 }, nodes.ConvertAll(n => n.getElement()));
            Assert.True(nodes[1].isRedirection());
            Assert.Equal(12, nodes[3].getCharacterOffset());
            Assert.Equal("#epubcfi(/6/4!/4/10:12)", new EpubCfi("/6/4!/4/10:12").FullCfi());
        }

        [Theory]
        [InlineData("/6/4!/4/10:12", "/6/4!/4/10:12", 0)]
        [InlineData("/6/4!/4/10:12", "/6/4!/4/10:30", -1)]
        [InlineData("/6/6!/4/2:1", "/6/4!/4/10:30", 1)]
        [InlineData("/6/4!/4/10/2", "/6/4!/4/10", 1)]
        [InlineData("/6/4!/4@10:20", "/6/4!/4@10:40", -1)]
        [InlineData("/6/4!/4/10:0", "/6/4!/4/10:12", -1)]
        [InlineData("/6/4!/4/10:12", "/6/4!/4/10:0", 1)]
        [InlineData("/6/4!/4@10:0", "/6/4!/4@10:40", -1)]
        public void ComparesByStepsThenDepthThenOffset(string left, string right, int expected)
        {
            Assert.Equal(expected, new EpubCfi(left).compareTo(new EpubCfi(right)));
        }
    }
}
