// Stand-in for the phone's local database (LINQ to SQL over the phone's database engine): the
// mapping attributes, and a DataContext whose public Table<T> fields keep their rows in a SQLite
// file in the application's isolated store, through Microsoft.Data.Sqlite. Queries run as LINQ to
// Objects over the rows read from the file, each row kept as one entity object per context; the
// version column is neither stored nor checked.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Linq.Mapping;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reflection;
using Microsoft.Data.Sqlite;
using Microsoft.Phone.Data.Linq.Mapping;

namespace System.Data.Linq
{
    public class DataContext
    {
        readonly string path;
        readonly List<ITable> tables = new List<ITable>();

        /// <summary>
        /// Takes "isostore:/File.sdf" or "Data Source=isostore:/File.sdf".
        /// </summary>
        public DataContext(string fileOrConnection)
        {
            string file = fileOrConnection;
            if (file.StartsWith("Data Source="))
                file = file.Substring("Data Source=".Length);
            if (file.StartsWith("isostore:/"))
                file = file.Substring("isostore:/".Length);
            // The store does not publish its folder, so its own RootDirectory is read.
            IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
            string root = (string)typeof(IsolatedStorageFile)
                .GetProperty("RootDirectory", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(store);
            path = Path.Combine(root, file);

            foreach (FieldInfo field in GetType().GetFields())
                if (field.FieldType.IsGenericType && field.FieldType.GetGenericTypeDefinition() == typeof(Table<>))
                {
                    var table = (ITable)Activator.CreateInstance(field.FieldType,
                        BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { this }, null);
                    tables.Add(table);
                    field.SetValue(this, table);
                }
        }

        internal SqliteConnection Open()
        {
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path }.ToString());
            connection.Open();
            return connection;
        }

        public bool DatabaseExists()
        {
            return File.Exists(path);
        }

        public void CreateDatabase()
        {
            using (SqliteConnection connection = Open())
                foreach (ITable table in tables)
                    table.Create(connection);
        }

        public void DeleteDatabase()
        {
            SqliteConnection.ClearAllPools();
            File.Delete(path);
        }

        /// <summary>
        /// Inserts, updates and deletes in one transaction. A submit that fails is rolled back and
        /// its pending inserts and deletes stay, so the next submit tries them again.
        /// </summary>
        public void SubmitChanges()
        {
            using (SqliteConnection connection = Open())
            using (SqliteTransaction transaction = connection.BeginTransaction())
            {
                bool done = false;
                try
                {
                    foreach (ITable table in tables)
                        table.Submit(connection, transaction);
                    transaction.Commit();
                    done = true;
                }
                finally
                {
                    foreach (ITable table in tables)
                        table.Finish(done);
                }
            }
        }
    }

    internal interface ITable
    {
        void Create(SqliteConnection connection);
        void Submit(SqliteConnection connection, SqliteTransaction transaction);
        void Finish(bool committed);
    }

    public sealed class Table<TEntity> : IEnumerable<TEntity>, ITable where TEntity : class
    {
        static readonly string name = typeof(TEntity).Name;
        static readonly List<MemberInfo> columns = typeof(TEntity)
            .GetMembers(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            .Where(m => m is FieldInfo || m is PropertyInfo)
            .Where(m => m.GetCustomAttribute<ColumnAttribute>() != null && !m.GetCustomAttribute<ColumnAttribute>().IsVersion)
            .ToList();
        /// <summary>
        /// Exactly one primary-key column is required here, or the type initializer throws; the
        /// platform's LINQ to SQL also accepts composite keys spread over several columns.
        /// </summary>
        static readonly MemberInfo key = columns.Single(m => m.GetCustomAttribute<ColumnAttribute>().IsPrimaryKey);
        // An insert gives the columns that the database does not generate, and reads back those it does.
        static readonly List<MemberInfo> given = columns.Where(m => !m.GetCustomAttribute<ColumnAttribute>().IsDbGenerated).ToList();
        static readonly List<MemberInfo> generated = columns.Except(given).ToList();
        static readonly string insert = "INSERT INTO \"" + name + "\" (" + string.Join(", ", given.Select(Quote)) + ") VALUES ("
            + string.Join(", ", given.Select((m, i) => "$p" + i)) + ")"
            + (generated.Count > 0 ? " RETURNING " + string.Join(", ", generated.Select(Quote)) : "");
        static readonly string update = "UPDATE \"" + name + "\" SET " + string.Join(", ", columns.Select((m, i) => Quote(m) + " = $p" + i))
            + " WHERE " + Quote(key) + " = $p" + columns.Count;
        static readonly string select = "SELECT " + string.Join(", ", columns.Select(Quote)) + " FROM \"" + name + "\"";

        readonly DataContext context;
        // One entity per row read or inserted, by key, with its column values as last stored.
        readonly Dictionary<object, object[]> stored = new Dictionary<object, object[]>();
        readonly Dictionary<object, TEntity> entities = new Dictionary<object, TEntity>();
        readonly List<TEntity> inserts = new List<TEntity>();
        readonly List<TEntity> deletes = new List<TEntity>();

        internal Table(DataContext context)
        {
            this.context = context;
        }

        static Type TypeOf(MemberInfo m)
        {
            return m is FieldInfo ? ((FieldInfo)m).FieldType : ((PropertyInfo)m).PropertyType;
        }

        static object Get(MemberInfo m, TEntity entity)
        {
            object value = m is FieldInfo ? ((FieldInfo)m).GetValue(entity) : ((PropertyInfo)m).GetValue(entity);
            return value is DateTime ? ((DateTime)value).Ticks : value;
        }

        static void Set(MemberInfo m, TEntity entity, object value)
        {
            Type type = TypeOf(m);
            value = value is DBNull ? null : type == typeof(DateTime) ? new DateTime((long)value) : Convert.ChangeType(value, type);
            if (m is FieldInfo)
                ((FieldInfo)m).SetValue(entity, value);
            else
                ((PropertyInfo)m).SetValue(entity, value);
        }

        static object[] Values(TEntity entity)
        {
            return columns.Select(m => Get(m, entity)).ToArray();
        }

        static SqliteCommand Command(SqliteConnection connection, SqliteTransaction transaction, string sql, IEnumerable<object> values)
        {
            SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = sql;
            int i = 0;
            foreach (object value in values)
                command.Parameters.AddWithValue("$p" + i++, value ?? DBNull.Value);
            return command;
        }

        static string Quote(MemberInfo m)
        {
            return "\"" + m.Name + "\"";
        }

        void ITable.Create(SqliteConnection connection)
        {
            var defs = columns.Select(m =>
            {
                ColumnAttribute column = m.GetCustomAttribute<ColumnAttribute>();
                Type type = TypeOf(m);
                // DbType is ignored here: strings become TEXT and every other type INTEGER, with
                // DateTime kept as ticks, while the platform's LINQ to SQL creates each column
                // with the type that DbType names.
                string def = Quote(m) + (type == typeof(string) ? " TEXT" : " INTEGER");
                if (column.IsPrimaryKey)
                    def += column.IsDbGenerated ? " PRIMARY KEY AUTOINCREMENT" : " PRIMARY KEY";
                return def + (column.CanBeNull ? "" : " NOT NULL");
            });
            Command(connection, null, "CREATE TABLE \"" + name + "\" (" + string.Join(", ", defs) + ")", new object[0]).ExecuteNonQuery();
            foreach (IndexAttribute index in typeof(TEntity).GetCustomAttributes<IndexAttribute>())
                Command(connection, null, "CREATE " + (index.IsUnique ? "UNIQUE " : "") + "INDEX \"" + index.Name
                    + "\" ON \"" + name + "\" (" + index.Columns + ")", new object[0]).ExecuteNonQuery();
        }

        public void InsertOnSubmit(TEntity entity)
        {
            inserts.Add(entity);
        }

        public void DeleteOnSubmit(TEntity entity)
        {
            // Here any entity is queued for delete by its key, whereas the platform's Table throws
            // InvalidOperationException for an entity that is not attached.
            if (!inserts.Remove(entity))
                deletes.Add(entity);
        }

        void ITable.Submit(SqliteConnection connection, SqliteTransaction transaction)
        {
            foreach (TEntity entity in inserts)
                using (SqliteDataReader reader = Command(connection, transaction, insert, given.Select(m => Get(m, entity))).ExecuteReader())
                    if (reader.Read())
                        for (int i = 0; i < generated.Count; i++)
                            Set(generated[i], entity, reader.GetValue(i));
            foreach (KeyValuePair<object, TEntity> row in entities)
            {
                object[] values = Values(row.Value);
                if (!deletes.Contains(row.Value) && !values.SequenceEqual(stored[row.Key]))
                    Command(connection, transaction, update, values.Concat(new[] { row.Key })).ExecuteNonQuery();
            }
            foreach (TEntity entity in deletes)
                Command(connection, transaction, "DELETE FROM \"" + name + "\" WHERE " + Quote(key) + " = $p0",
                    new[] { Get(key, entity) }).ExecuteNonQuery();
        }

        void ITable.Finish(bool committed)
        {
            if (committed)
            {
                foreach (TEntity entity in inserts)
                    entities[Get(key, entity)] = entity;
                foreach (TEntity entity in deletes)
                {
                    entities.Remove(Get(key, entity));
                    stored.Remove(Get(key, entity));
                }
                foreach (KeyValuePair<object, TEntity> row in entities)
                    stored[row.Key] = Values(row.Value);
                inserts.Clear();
                deletes.Clear();
            }
        }

        public IEnumerator<TEntity> GetEnumerator()
        {
            var rows = new List<TEntity>();
            using (SqliteConnection connection = context.Open())
            using (SqliteDataReader reader = Command(connection, null, select, new object[0]).ExecuteReader())
                while (reader.Read())
                {
                    TEntity entity = (TEntity)Activator.CreateInstance(typeof(TEntity));
                    for (int i = 0; i < columns.Count; i++)
                        Set(columns[i], entity, reader.GetValue(i));
                    object id = Get(key, entity);
                    if (!entities.ContainsKey(id))
                    {
                        entities[id] = entity;
                        stored[id] = Values(entity);
                    }
                    rows.Add(entities[id]);
                }
            return rows.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// The type of a version column; the stand-in neither stores nor checks it.
    /// </summary>
    public sealed class Binary
    {
    }
}

namespace System.Data.Linq.Mapping
{
    public enum AutoSync
    {
        Default,
        OnInsert
    }

    /// <summary>
    /// The platform's TableAttribute has a Name that sets the table's name; here every table is
    /// named after its entity type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TableAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class ColumnAttribute : Attribute
    {
        public bool IsDbGenerated { get; set; }
        public bool IsPrimaryKey { get; set; }
        public string DbType { get; set; }
        public AutoSync AutoSync { get; set; }
        public bool CanBeNull { get; set; } = true;
        public bool IsVersion { get; set; }
    }
}

namespace Microsoft.Phone.Data.Linq.Mapping
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IndexAttribute : Attribute
    {
        public string Columns { get; set; }
        public string Name { get; set; }
        public bool IsUnique { get; set; }
    }
}
