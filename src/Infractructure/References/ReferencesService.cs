/*
 * Stores references in a SQLite file under AppSettings.ReferencesPath and keeps an in-memory
 * ObservableCollection of them that view models observe. Initialize opens the connection, creates
 * the table if needed and fills the collection once. Add and delete calls write to the database
 * first and change the collection afterwards, so observers are notified only after the stored
 * change is made. Initialize must have completed before any add or delete, since those calls use
 * the connection it creates.
 */
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using NLog;
using SQLite.Net;
using SQLite.Net.Async;
using SQLite.Net.Platform.Win32;
using SQLite.Net.Interop;
using TormeRa.Settings;

namespace TormeRa.Infractructure.References
{
    public class ReferencesService
    {
        #region PRIVATE FIELDS

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private const string ReferencesFilename = "References.sqlite";
        /// <summary>
        /// Set before the first await in Initialize, so a second call made while the first is still
        /// loading returns without waiting for it.
        /// </summary>
        private bool _isInitialized;
        private SQLiteAsyncConnection _sqliteConnectionReferences;
        private SQLiteConnectionWithLock _sqliteConnectionReferencesWithLock;

        #endregion

        #region PUBLIC METHODS

        public async Task Initialize()
        {
            if (!_isInitialized)
            {
                _isInitialized = true;

                string referenceDbPath = Path.Combine(AppSettings.ReferencesPath, ReferencesFilename);
        
                var sqlitePlatform = new SQLitePlatformWin32();
                // References.sqlite sits in the folder given by AppSettings.ReferencesPath.
                var connectionString = new SQLiteConnectionString(referenceDbPath, false);

                _sqliteConnectionReferencesWithLock = new SQLiteConnectionWithLock(sqlitePlatform, connectionString);
                // The async connection is given a factory that returns the one locked connection,
                // so all async operations share it.
                _sqliteConnectionReferences = new SQLiteAsyncConnection(() => _sqliteConnectionReferencesWithLock);
                // Creates the Reference table when the file lacks it, then adds every stored row
                // to References, raising one Add event per row.
                await _sqliteConnectionReferences.CreateTableAsync<Reference>();
                foreach (Reference reference in await _sqliteConnectionReferences.Table<Reference>().ToListAsync())
                {
                    References.Add(reference);
                }
            }
        }

        public void Close()
        {
            // Does nothing if Initialize never ran; the null check also covers a call made while
            // the connection is still being created. _isInitialized stays true afterwards.
            if (_isInitialized)
            {
                _sqliteConnectionReferencesWithLock?.Close();
            }
        }

        public async Task AddReference(Reference reference)
        {
            _logger.Info($"AddReference: book {reference.LanvovexBookId}, Style {reference.ReferenceStyle}");
            // If the insert throws, the item is never added to References, so observers see no
            // change.
            await _sqliteConnectionReferences.InsertAsync(reference);
            References.Add(reference);
        }

        public async Task DeleteReference(Reference reference)
        {
            _logger.Info("DeleteReference");
            // The in-memory removal follows the database delete, and the Remove event it raises is
            // what updates subscribed lists.
            await _sqliteConnectionReferences.DeleteAsync(reference);
            References.Remove(reference);
        }

        /// <summary>
        /// Deletes every reference of one book, first from the database and then from the
        /// collection.
        /// </summary>
        public async Task DeleteReferences(int lanvovexBookId)
        {
            _logger.Info($"DeleteReferences: book {lanvovexBookId}");
            // Removals are collected and applied after the loop, because removing from References
            // while it is being enumerated would throw.
            List<Reference> referencesToDelete = new List<Reference>();
            foreach (Reference reference in References)
            {
                if (reference.LanvovexBookId == lanvovexBookId)
                {
                    await _sqliteConnectionReferences.DeleteAsync(reference);
                    referencesToDelete.Add(reference);
                }
            }
            foreach (Reference reference in referencesToDelete)
            {
                References.Remove(reference);
            }
        }
        #endregion

        #region PUBLIC PROPERTIES

        /// <summary>
        /// Created with the service and never replaced, so a handler subscribed to it keeps seeing
        /// every later change.
        /// </summary>
        public ObservableCollection<Reference> References { get; } = new ObservableCollection<Reference>();
        #endregion
    }
}
