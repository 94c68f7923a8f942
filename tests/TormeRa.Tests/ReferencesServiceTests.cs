using System;
using System.Linq;
using System.Threading.Tasks;
using TormeRa.Infractructure.References;
using Xunit;

namespace TormeRa.Tests
{
    [Collection("AppData")]
    public class ReferencesServiceTests
    {
        [Fact]
        public async Task ReferenceIsStoredListedAndDeleted()
        {
            using (new AppDataFolder())
            {
                var accessed = new DateTime(2024, 3, 5, 10, 30, 0);
                var reference = new Reference(12, ReferenceStyle.Harvard, "Doe, J.", "2001", "3 Men in a Boat", null, "An excerpt", accessed, "https://example.com/read/12");
                reference.SetLocations(4, "iv", "start", "end");
                reference.SetOutputs("Doe, J. (2001)", "(Doe, 2001)");

                var service = new ReferencesService();
                await service.Initialize();
                await service.AddReference(reference);
                service.Close();

                var reopened = new ReferencesService();
                await reopened.Initialize();
                Reference stored = Assert.Single(reopened.References);
                Assert.Equal(12, stored.LanvovexBookId);
                Assert.Equal(ReferenceStyle.Harvard, stored.ReferenceStyle);
                Assert.Equal("Three Men in a Boat", stored.Title);
                Assert.Equal("3 Men in a Boat", stored.OriginalTitle);
                Assert.Equal(accessed, stored.DateAccessed);
                Assert.Equal("iv", stored.PageName);
                Assert.Equal("(Doe, 2001)", stored.CitationOutputNoTag);

                await reopened.DeleteReference(stored);
                reopened.Close();

                var afterDelete = new ReferencesService();
                await afterDelete.Initialize();
                Assert.Empty(afterDelete.References);
                afterDelete.Close();
            }
        }
    }
}
