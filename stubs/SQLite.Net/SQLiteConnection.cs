// Stand-in for the SQLite.Net-PCL connection classes. A class is kept in a table of its name, with a column for each
// public property that has a setter (public or private) and no [Ignore]; the package sqlite-net-pcl opens the file and
// runs the SQL, with the values passed as parameters.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using SQLite.Net.Interop;
using SQLite3 = SQLite.SQLite3;

namespace SQLite.Net
{
    public class SQLiteConnectionString
    {
        public SQLiteConnectionString(string databasePath, bool storeDateTimeAsTicks)
        {
            DatabasePath = databasePath;
            StoreDateTimeAsTicks = storeDateTimeAsTicks;
        }

        public string DatabasePath { get; }

        public bool StoreDateTimeAsTicks { get; }
    }

    public class SQLiteConnection : IDisposable
    {
        private readonly global::SQLite.SQLiteConnection m_connection;
        private readonly bool m_storeDateTimeAsTicks;

        public SQLiteConnection(ISQLitePlatform sqlitePlatform, SQLiteConnectionString connectionString)
        {
            m_storeDateTimeAsTicks = connectionString.StoreDateTimeAsTicks;
            m_connection = new global::SQLite.SQLiteConnection(connectionString.DatabasePath);
        }

        public void CreateTable(Type type)
        {
            IEnumerable<string> columns = Columns(type).Select(p => string.Format("\"{0}\" {1}{2}", p.Name, ColumnType(p.PropertyType),
                IsPrimaryKey(p) ? (IsAutoIncrement(p) ? " primary key autoincrement" : " primary key") : string.Empty));
            m_connection.Execute(string.Format("create table if not exists \"{0}\" ({1})", type.Name, string.Join(", ", columns)));
        }

        public int Insert(object item)
        {
            Type type = item.GetType();
            List<PropertyInfo> columns = Columns(type).Where(p => !(IsPrimaryKey(p) && IsAutoIncrement(p))).ToList();
            int count = m_connection.Execute(string.Format("insert into \"{0}\" ({1}) values ({2})", type.Name,
                string.Join(", ", columns.Select(p => "\"" + p.Name + "\"")), string.Join(", ", columns.Select(p => "?"))),
                columns.Select(p => ToDatabase(p.GetValue(item))).ToArray());

            PropertyInfo autoIncrementKey = Columns(type).FirstOrDefault(p => IsPrimaryKey(p) && IsAutoIncrement(p));
            if (autoIncrementKey != null)
            {
                long rowId = SQLite3.LastInsertRowid(m_connection.Handle);
                autoIncrementKey.SetValue(item, Convert.ChangeType(rowId, autoIncrementKey.PropertyType, CultureInfo.InvariantCulture));
            }

            return count;
        }

        public int Update(object item)
        {
            Type type = item.GetType();
            PropertyInfo key = PrimaryKey(type);
            List<PropertyInfo> columns = Columns(type).Where(p => p != key).ToList();
            List<object> values = columns.Select(p => ToDatabase(p.GetValue(item))).ToList();
            values.Add(ToDatabase(key.GetValue(item)));

            return m_connection.Execute(string.Format("update \"{0}\" set {1} where \"{2}\" = ?", type.Name,
                string.Join(", ", columns.Select(p => "\"" + p.Name + "\" = ?")), key.Name), values.ToArray());
        }

        public int Delete(object item)
        {
            Type type = item.GetType();
            PropertyInfo key = PrimaryKey(type);

            return m_connection.Execute(string.Format("delete from \"{0}\" where \"{1}\" = ?", type.Name, key.Name),
                ToDatabase(key.GetValue(item)));
        }

        /// <summary>
        /// Read every row of the table of T.
        /// </summary>
        public List<T> Table<T>()
        {
            Dictionary<string, PropertyInfo> columns = Columns(typeof(T)).ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);
            List<T> rows = new List<T>();

            var statement = SQLite3.Prepare2(m_connection.Handle, string.Format("select * from \"{0}\"", typeof(T).Name));
            try
            {
                while (SQLite3.Step(statement) == SQLite3.Result.Row)
                {
                    T row = (T)Activator.CreateInstance(typeof(T));
                    for (int i = 0; i < SQLite3.ColumnCount(statement); i++)
                    {
                        PropertyInfo property;
                        if (columns.TryGetValue(SQLite3.ColumnName16(statement, i), out property) &&
                            SQLite3.ColumnType(statement, i) != SQLite3.ColType.Null)
                        {
                            property.SetValue(row, FromDatabase(statement, i, property.PropertyType));
                        }
                    }
                    rows.Add(row);
                }
            }
            finally
            {
                SQLite3.Finalize(statement);
            }

            return rows;
        }

        public void Close()
        {
            m_connection.Close();
        }

        public void Dispose()
        {
            Close();
        }

        // The attribute names are qualified: bare, they would find sqlite-net's own attributes in namespace SQLite.
        private static IEnumerable<PropertyInfo> Columns(Type type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetSetMethod(true) != null && !p.IsDefined(typeof(Attributes.IgnoreAttribute), true));
        }

        private static bool IsPrimaryKey(PropertyInfo property)
        {
            return property.IsDefined(typeof(Attributes.PrimaryKeyAttribute), true);
        }

        private static bool IsAutoIncrement(PropertyInfo property)
        {
            return property.IsDefined(typeof(Attributes.AutoIncrementAttribute), true);
        }

        private static PropertyInfo PrimaryKey(Type type)
        {
            PropertyInfo key = Columns(type).FirstOrDefault(IsPrimaryKey);
            if (key == null)
            {
                throw new NotSupportedException("Cannot update or delete " + type.Name + ": it has no primary key.");
            }

            return key;
        }

        private string ColumnType(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string))
            {
                return "text";
            }
            if (type == typeof(double) || type == typeof(float) || type == typeof(decimal))
            {
                return "float";
            }
            if (type == typeof(DateTime))
            {
                return m_storeDateTimeAsTicks ? "bigint" : "text";
            }
            if (type == typeof(byte[]))
            {
                return "blob";
            }

            return "integer";
        }

        private object ToDatabase(object value)
        {
            if (value is DateTime)
            {
                DateTime dateTime = (DateTime)value;
                return m_storeDateTimeAsTicks ? (object)dateTime.Ticks : dateTime.ToString("o", CultureInfo.InvariantCulture);
            }
            if (value is Enum)
            {
                return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }

            return value;
        }

        private object FromDatabase(global::SQLitePCL.sqlite3_stmt statement, int index, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string))
            {
                return SQLite3.ColumnString(statement, index);
            }
            if (type == typeof(DateTime))
            {
                return m_storeDateTimeAsTicks
                    ? new DateTime(SQLite3.ColumnInt64(statement, index))
                    : DateTime.Parse(SQLite3.ColumnString(statement, index), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
            if (type == typeof(byte[]))
            {
                return SQLite3.ColumnByteArray(statement, index);
            }
            if (type.IsEnum)
            {
                return Enum.ToObject(type, SQLite3.ColumnInt64(statement, index));
            }
            if (type == typeof(bool))
            {
                return SQLite3.ColumnInt64(statement, index) != 0;
            }
            if (type == typeof(double) || type == typeof(float) || type == typeof(decimal))
            {
                return Convert.ChangeType(SQLite3.ColumnDouble(statement, index), type, CultureInfo.InvariantCulture);
            }

            return Convert.ChangeType(SQLite3.ColumnInt64(statement, index), type, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// A connection that SQLiteAsyncConnection uses one call at a time.
    /// </summary>
    public class SQLiteConnectionWithLock : SQLiteConnection
    {
        public SQLiteConnectionWithLock(ISQLitePlatform sqlitePlatform, SQLiteConnectionString connectionString)
            : base(sqlitePlatform, connectionString)
        {
        }
    }
}
