using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SQLite.Net;
using SQLite.Net.Async;
using SQLite.Net.Platform.Win32;
using TormeRa.Infractructure;
using TormeRa.Lanvovex;
using TormeRa.Settings;
using Xunit;

namespace TormeRa.Tests
{
    [Collection("AppData")]
    public class AnalyticsTests
    {
        [Fact]
        public async Task ReadingEventsAreStoredForUpload()
        {
            using (new AppDataFolder())
            {
                var analytics = new LanvovexAnalytics();
                await analytics.Initialize();
                long start = Epoch.ToEpoch(DateTime.UtcNow);

                analytics.AddPageReadEvent(7, 12.0, 800.0);
                analytics.AddCopyEvent(7, 12);
                analytics.AddSearchEvent(7, TimeSpan.FromMilliseconds(1500), "whale", 3);

                var connection = new SQLiteConnectionWithLock(new SQLitePlatformWin32(),
                    new SQLiteConnectionString(Path.Combine(AppSettings.EventsPath, "Events.sqlite"), false));
                var events = new SQLiteAsyncConnection(() => connection);
                List<LanvovexEventPageRead> pageReads = await ReadWhenStored(events.Table<LanvovexEventPageRead>());
                List<LanvovexEventCopyForDatabase> copies = await ReadWhenStored(events.Table<LanvovexEventCopyForDatabase>());
                List<LanvovexEventSearchForDatabase> searches = await ReadWhenStored(events.Table<LanvovexEventSearchForDatabase>());

                LanvovexEventPageRead pageRead = Assert.Single(pageReads);
                Assert.Equal(12, pageRead.page);
                Assert.Equal(800, pageRead.width);
                Assert.InRange(pageRead.timestamp, start, start + 60);
                Assert.Equal("{\"book\":7,\"page\":12,\"width\":800,\"timestamp\":" + pageRead.timestamp + "}", JsonConvert.SerializeObject(pageRead));

                var copy = new LanvovexEventCopy(Assert.Single(copies));
                Assert.Equal("copy", copy.action);
                Assert.Equal("12", copy.properties.pageName);

                var search = new LanvovexEventSearch(Assert.Single(searches));
                Assert.Equal("00.01.500", search.properties.duration);
                Assert.Equal("whale", search.properties.keyword);

                // Uploaded rows are deleted one by one
                await events.DeleteAsync(pageRead);
                Assert.Empty(await events.Table<LanvovexEventPageRead>().ToListAsync());
                connection.Close();
                analytics.DeleteDatabase();
            }
        }

        private static async Task<List<T>> ReadWhenStored<T>(AsyncTableQuery<T> table)
        {
            for (int attempt = 0; attempt < 100; attempt++)
            {
                List<T> rows = await table.ToListAsync();
                if (rows.Count > 0)
                {
                    return rows;
                }
                await Task.Delay(100);
            }

            return new List<T>();
        }
    }
}
