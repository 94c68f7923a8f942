/*
 * Records reader analytics for page reads, copies and searches in a local SQLite database, and
 * uploads them in batches about once a minute while internet access is reported. Initialize must
 * complete before any event is inserted, because the inserts and the upload timer both use the
 * async connection it creates. Each Add method queues its work on the thread pool and returns at
 * once. Page reads are stored only after a one-second delay, and a newer page read cancels the
 * pending one. Each upload tick pauses the timer, sends each event type in turn, deletes rows only
 * after a successful send, then restarts the timer.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using TormeRa.Lanvovex;
using TormeRa.Settings;
using Newtonsoft.Json;
using NLog;
using SQLite.Net;
using SQLite.Net.Async;
using SQLite.Net.Platform.Win32;

namespace TormeRa.Infractructure
{
    public class LanvovexAnalytics
    {
        private const string EventsFilename = "Events.sqlite";
        private const int EventsBatchSize = 100;
        private const int TimerElapsedTimeInMinutes = 1;
        private readonly Logger _log = LogManager.GetCurrentClassLogger();
        private readonly string _filename;
        /// <summary>
        /// DeleteDatabase closes this locked connection; the async connection below wraps it.
        /// </summary>
        private SQLiteConnectionWithLock _sqliteConnectionEventsWithLock;
        private SQLiteAsyncConnection _sqliteConnectionEvents;
        private Timer _timer;
        private Timer _timerPageRead;

        public LanvovexAnalytics()
        {
            _filename = Path.Combine(AppSettings.EventsPath, EventsFilename);
        }

        /// <summary>
        /// Set from outside. While it is false, upload ticks do nothing and events stay stored.
        /// </summary>
        public bool IsInternetAvailable { private get; set; }

        public async System.Threading.Tasks.Task Initialize()
        {
            await InitializeEventsDatabase();

            // The first tick fires one minute after initialization, and ticks then repeat every
            // minute.
            _timer = new Timer(OnTimerTicked, null, TimeSpan.FromMinutes(TimerElapsedTimeInMinutes), TimeSpan.FromMinutes(TimerElapsedTimeInMinutes));
        }

        public void AddPageReadEvent(int bookId, double pageNumber, double width)
        {
            System.Threading.Tasks.Task.Run(() => 
            {
                // Disposing the previous one-second timer before it fires drops that page's event,
                // so a page turned away from within a second is not recorded.
                _timerPageRead?.Dispose();

                // The double page number and width are truncated, e.g. 12.7 becomes 12.
                var pageReadEvent = new LanvovexEventPageRead
                {
                    book = bookId,
                    page = (int)pageNumber,
                    width = (int)width,
                    timestamp = Epoch.ToEpoch(DateTime.UtcNow),
                    queueTime = DateTime.UtcNow
                };

                // Make sure we measure time spent on page for at least 1 second
                Timer timerPageRead = null;
                // The variable is declared before it is assigned so the callback can dispose its
                // own timer. A period of -1 ms makes the timer fire only once.
                timerPageRead = new Timer(state => TimerCallback(timerPageRead, state), pageReadEvent, TimeSpan.FromSeconds(1), TimeSpan.FromMilliseconds(-1));
                _timerPageRead = timerPageRead;
            });
        }

        /// <summary>
        /// Because this is async void, no caller can observe its exceptions, so the insert errors
        /// are caught here.
        /// </summary>
        private async void TimerCallback(Timer timer, object parameter)
        {
            // Dispose the timer, and forget it unless a later page has already replaced it
            timer.Dispose();
            // The shared field is cleared only if it still holds this timer, so a newer page's
            // timer stored in the meantime is kept.
            Interlocked.CompareExchange(ref _timerPageRead, null, timer);

            var pageReadEvent = (LanvovexEventPageRead)parameter;
            try
            {
                await _sqliteConnectionEvents.InsertAsync(pageReadEvent);
            }
            catch (OperationCanceledException)
            {
                //Cancelled the request because more pages have been read
            }
            catch (Exception exception)
            {
                _log.Error(exception, "Exception while storing a page-read event.");
            }
        }

        public void AddCopyEvent(int bookId, int page)
        {
            System.Threading.Tasks.Task.Run(async () =>
            {
                // A copy always records one page actioned out of two allowed, and the page number
                // is also used as its page name.
                var copyEventForDatabase = new LanvovexEventCopyForDatabase
                {
                    action = "copy",
                    category = "reader",
                    timestamp = (int)Epoch.ToEpoch(DateTime.UtcNow),
                    bookid = bookId,
                    logicalPage = page,
                    pageName = page.ToString(),
                    pagesActioned = 1,
                    pagesAllowed = 2,
                };

                await _sqliteConnectionEvents.InsertAsync(copyEventForDatabase);
            });
        }

        public void AddSearchEvent(int bookId, TimeSpan searchDuration, string keyword, int matchesCount)
        {
            System.Threading.Tasks.Task.Run(async () =>
            {
                // The duration is stored as minutes, seconds and milliseconds text without hours;
                // for example, 1 min 5.25 s becomes "01.05.250".
                var searchEventForDatabase = new LanvovexEventSearchForDatabase
                {
                    action = "search",
                    category = "reader",
                    timestamp = (int)Epoch.ToEpoch(DateTime.UtcNow),
                    bookid = bookId,
                    duration = searchDuration.ToString(@"mm\.ss\.fff"),
                    keyword = keyword,
                    matchesCount = matchesCount
                };

                await _sqliteConnectionEvents.InsertAsync(searchEventForDatabase);
            });
        }

        /// <summary>
        /// The connection is closed before the file is deleted; a failed delete is only logged.
        /// </summary>
        public void DeleteDatabase()
        {
            _sqliteConnectionEventsWithLock?.Close();

            try
            {
                File.Delete(_filename);
            }
            catch (Exception exception)
            {
                _log.Error(exception, "Exception while trying to delete the Annotation file.");
            }
        }

        private async System.Threading.Tasks.Task InitializeEventsDatabase()
        {
            // Opens the events file with DateTime values not stored as ticks.
            _sqliteConnectionEventsWithLock =
                new SQLiteConnectionWithLock(new SQLitePlatformWin32(),
                    new SQLiteConnectionString(_filename, false));

            _sqliteConnectionEvents = new SQLiteAsyncConnection(() => _sqliteConnectionEventsWithLock);
            // CreateTableAsync creates each table only if it is absent, so events stored in
            // earlier sessions are kept.
            await _sqliteConnectionEvents.CreateTableAsync<LanvovexEventPageRead>();
            await _sqliteConnectionEvents.CreateTableAsync<LanvovexEventCopyForDatabase>();
            await _sqliteConnectionEvents.CreateTableAsync<LanvovexEventSearchForDatabase>();
        }

        private async void OnTimerTicked(object state)
        {
            if (IsInternetAvailable)
            {
                // Stops the timer while sending so a slow upload cannot overlap the next tick.
                _timer.Change(-1, -1);

                try
                {
                    // The event types are sent in this order, and an exception in one skips the
                    // later ones until the next tick.
                    await ProcessPageReadEvents();
                    await ProcessCopyEvents();
                    await ProcessSearchEvents();
                }
                catch (Exception exception)
                {
                    _log.Error(exception, "Exception while sending the events.");
                }

                // Restarts the one-minute schedule whether or not sending succeeded.
                _timer.Change(TimeSpan.FromMinutes(TimerElapsedTimeInMinutes), TimeSpan.FromMinutes(TimerElapsedTimeInMinutes));
            }
        }

        private async System.Threading.Tasks.Task ProcessPageReadEvents()
        {
            // All stored rows are loaded at once and sent in batches of 100; for example, 250 rows
            // go out as 100, 100 and 50.
            var lanvovexEventPageReads = (await _sqliteConnectionEvents.Table<LanvovexEventPageRead>().ToListAsync()).ToList();

            while (lanvovexEventPageReads.Count != 0)
            {
                var eventsToSend = lanvovexEventPageReads.Take(EventsBatchSize).ToList();

                var json = JsonConvert.SerializeObject(eventsToSend);
                // Page reads go to "log" as stored rows, with IdDatabase and queueTime left out by
                // JsonIgnore. A failed send ends the method and leaves this batch and later ones
                // stored for the next tick.
                if (!Lanvovex.DeviceApi.SendEvents("log", json))
                {
                    // Kept for the next tick
                    return;
                }

                // Rows are dropped from the list and deleted from the database only after their
                // batch was accepted.
                lanvovexEventPageReads.RemoveRange(0, eventsToSend.Count);

                // Delete events
                foreach (var eventToSend in eventsToSend)
                {
                    await _sqliteConnectionEvents.DeleteAsync(eventToSend);
                }
            }
        }

        private async System.Threading.Tasks.Task ProcessCopyEvents()
        {
            var lanvovexEventCopiesForDatabase = (await _sqliteConnectionEvents.Table<LanvovexEventCopyForDatabase>().ToListAsync()).ToList();

            while (lanvovexEventCopiesForDatabase.Count != 0)
            {
                var eventsToSend = lanvovexEventCopiesForDatabase.Take(EventsBatchSize).ToList();

                // Each stored row is reshaped into the nested upload form, with a properties
                // object, before serializing.
                var json = JsonConvert.SerializeObject(eventsToSend.Select(
                    lanvovexEventCopyForDatabase => new LanvovexEventCopy(lanvovexEventCopyForDatabase)).ToList());

                if (!Lanvovex.DeviceApi.SendEvents("events", json))
                {
                    // Kept for the next tick
                    return;
                }

                lanvovexEventCopiesForDatabase.RemoveRange(0, eventsToSend.Count);

                // Delete events
                foreach (var eventToSend in eventsToSend)
                {
                    await _sqliteConnectionEvents.DeleteAsync(eventToSend);
                }
            }
        }

        private async System.Threading.Tasks.Task ProcessSearchEvents()
        {
            var eventSearchForDatabases = (await _sqliteConnectionEvents.Table<LanvovexEventSearchForDatabase>().ToListAsync()).ToList();

            while (eventSearchForDatabases.Count != 0)
            {
                var eventsToSend = eventSearchForDatabases.Take(EventsBatchSize).ToList();

                // Search rows are reshaped like copy rows and go to the same "events" endpoint.
                var json = JsonConvert.SerializeObject(eventsToSend.Select(
                    lanvovexEventSearchForDatabase => new LanvovexEventSearch(lanvovexEventSearchForDatabase)).ToList());

                if (!Lanvovex.DeviceApi.SendEvents("events", json))
                {
                    // Kept for the next tick
                    return;
                }

                eventSearchForDatabases.RemoveRange(0, eventsToSend.Count);

                // Delete events
                foreach (var eventToSend in eventsToSend)
                {
                    await _sqliteConnectionEvents.DeleteAsync(eventToSend);
                }
            }
        }
    }
}
