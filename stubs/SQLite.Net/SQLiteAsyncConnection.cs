// Stand-in for the SQLite.Net.Async-PCL API: each call runs on the thread pool, one at a time on its
// SQLiteConnectionWithLock; the work is done by SQLite.Net.SQLiteConnection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace SQLite.Net.Async
{
    public class SQLiteAsyncConnection
    {
        private readonly Func<SQLiteConnectionWithLock> m_connectionFunc;

        public SQLiteAsyncConnection(Func<SQLiteConnectionWithLock> sqliteConnectionFunc)
        {
            m_connectionFunc = sqliteConnectionFunc;
        }

        public Task CreateTableAsync<T>()
        {
            return RunAsync(connection => { connection.CreateTable(typeof(T)); return 0; });
        }

        public Task<int> InsertAsync(object item)
        {
            return RunAsync(connection => connection.Insert(item));
        }

        public Task<int> UpdateAsync(object item)
        {
            return RunAsync(connection => connection.Update(item));
        }

        public Task<int> DeleteAsync(object item)
        {
            return RunAsync(connection => connection.Delete(item));
        }

        public AsyncTableQuery<T> Table<T>()
        {
            return new AsyncTableQuery<T>(this, new List<Func<T, bool>>());
        }

        internal Task<TResult> RunAsync<TResult>(Func<SQLiteConnectionWithLock, TResult> work)
        {
            return Task.Run(() =>
            {
                SQLiteConnectionWithLock connection = m_connectionFunc();
                lock (connection)
                {
                    return work(connection);
                }
            });
        }
    }

    /// <summary>
    /// The rows of a table, filtered by the Where conditions when they are read.
    /// </summary>
    public class AsyncTableQuery<T>
    {
        private readonly SQLiteAsyncConnection m_connection;
        private readonly List<Func<T, bool>> m_predicates;

        internal AsyncTableQuery(SQLiteAsyncConnection connection, List<Func<T, bool>> predicates)
        {
            m_connection = connection;
            m_predicates = predicates;
        }

        public AsyncTableQuery<T> Where(Expression<Func<T, bool>> predExpr)
        {
            return new AsyncTableQuery<T>(m_connection, new List<Func<T, bool>>(m_predicates) { predExpr.Compile() });
        }

        public Task<List<T>> ToListAsync()
        {
            return m_connection.RunAsync(connection => connection.Table<T>().Where(row => m_predicates.All(p => p(row))).ToList());
        }

        public async Task<T> FirstAsync()
        {
            return (await ToListAsync()).First();
        }
    }
}
