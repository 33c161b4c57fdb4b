// Stand-in for Microsoft SQL Server Compact's ADO.NET provider (System.Data.SqlServerCe), which
// does not run here. It keeps each store in an SQLite file through Mono.Data.Sqlite and runs the
// SQL the project writes, translating only the SQL Server dialect that SQLite lacks. The store
// password in the connection string is not applied: SQLite here has no encryption.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// An existing file makes this stub throw InvalidOperationException, where SQL Server Compact's
    /// CreateDatabase throws SqlCeException.
    /// </summary>
    public sealed class SqlCeEngine
    {
        private readonly string connectionString;

        public SqlCeEngine(string connectionString)
        {
            this.connectionString = connectionString;
        }

        /// <summary>
        /// Creates the empty database file; like the real engine it refuses an existing file.
        /// </summary>
        public void CreateDatabase()
        {
            string file = SqlCeConnection.DataSource(connectionString);
            if (File.Exists(file))
                throw new InvalidOperationException("The database file already exists: " + file);
            SqliteConnection.CreateFile(file);
        }
    }

    public sealed class SqlCeConnection : IDisposable
    {
        internal SqliteConnection Inner;

        public string ConnectionString { get; set; }

        public ConnectionState State
        {
            get { return Inner == null ? ConnectionState.Closed : Inner.State; }
        }

        internal static string DataSource(string connectionString)
        {
            foreach (string part in connectionString.Split(';'))
            {
                string[] pair = part.Split(new char[] { '=' }, 2);
                if (pair.Length == 2 && string.Equals(pair[0].Trim(), "Data Source", StringComparison.OrdinalIgnoreCase))
                    return pair[1].Trim();
            }
            throw new ArgumentException("The connection string names no Data Source.");
        }

        public void Open()
        {
            string file = DataSource(ConnectionString);
            // A missing database file makes this stub throw FileNotFoundException, where SQL
            // Server Compact's Open throws SqlCeException.
            if (!File.Exists(file))
                throw new FileNotFoundException("The database file cannot be found.", file);
            Inner = new SqliteConnection("Data Source=" + file + ";Version=3");
            Inner.Open();
        }

        public void Close()
        {
            if (Inner != null)
            {
                Inner.Close();
                Inner.Dispose();
                Inner = null;
            }
        }

        public void Dispose()
        {
            Close();
        }
    }

    public sealed class SqlCeParameterCollection
    {
        internal readonly List<KeyValuePair<string, object>> Items = new List<KeyValuePair<string, object>>();

        public void Add(string parameterName, object value)
        {
            Items.Add(new KeyValuePair<string, object>(parameterName, value ?? DBNull.Value));
        }
    }

    public sealed class SqlCeCommand
    {
        private static readonly Regex IfNotExists = new Regex(@"^\s*if\s+not\s+exists\s*\(\s*select\s+\*\s+from\s+sysobjects\s+where[^)]*\)\s*create\s+table\s+", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Top = new Regex(@"^(\s*select\s+)top\s+(\d+)\s+(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex DeleteWithoutFrom = new Regex(@"^\s*delete\s+(?!from\b)", RegexOptions.IgnoreCase);
        private static readonly Regex StringPlus = new Regex(@"\+(?=\s*')|(?<='\s*)\+");
        private static readonly Regex MaxLength = new Regex(@"\(\s*max\s*\)", RegexOptions.IgnoreCase);
        private static readonly Regex SchemaTables = new Regex(@"INFORMATION_SCHEMA\.TABLES", RegexOptions.IgnoreCase);

        public SqlCeCommand()
        {
            Parameters = new SqlCeParameterCollection();
        }

        public SqlCeCommand(string commandText) : this()
        {
            CommandText = commandText;
        }

        public string CommandText { get; set; }

        public SqlCeConnection Connection { get; set; }

        public SqlCeParameterCollection Parameters { get; private set; }

        internal static string Translate(string sql)
        {
            sql = IfNotExists.Replace(sql, "CREATE TABLE IF NOT EXISTS ");
            sql = Top.Replace(sql, "$1$3 LIMIT $2");
            sql = DeleteWithoutFrom.Replace(sql, "DELETE FROM ");
            sql = StringPlus.Replace(sql, "||");
            sql = MaxLength.Replace(sql, "");
            sql = SchemaTables.Replace(sql, "(SELECT name AS TABLE_NAME, 'TABLE' AS TABLE_TYPE FROM sqlite_master WHERE type = 'table')");
            return sql;
        }

        private SqliteCommand Prepare()
        {
            if (Connection == null || Connection.Inner == null)
                throw new InvalidOperationException("The command needs an open connection.");
            SqliteCommand command = Connection.Inner.CreateCommand();
            command.CommandText = Translate(CommandText);
            foreach (KeyValuePair<string, object> item in Parameters.Items)
                command.Parameters.Add(new SqliteParameter(item.Key, item.Value));
            return command;
        }

        public int ExecuteNonQuery()
        {
            lock (Connection)
                using (SqliteCommand command = Prepare())
                    return command.ExecuteNonQuery();
        }

        public object ExecuteScalar()
        {
            SqlCeDataReader reader = ExecuteReader();
            return reader.Read() ? reader[0] : null;
        }

        public SqlCeDataReader ExecuteReader()
        {
            return ExecuteReader(CommandBehavior.Default);
        }

        /// <summary>
        /// Reads the whole result at once and closes the SQLite reader, so the project's readers,
        /// which are never closed, hold no lock on the file.
        /// </summary>
        public SqlCeDataReader ExecuteReader(CommandBehavior behavior)
        {
            lock (Connection)
                using (SqliteCommand command = Prepare())
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    Dictionary<string, int> columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < reader.FieldCount; i++)
                        if (!columns.ContainsKey(reader.GetName(i)))
                            columns.Add(reader.GetName(i), i);
                    List<object[]> rows = new List<object[]>();
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        for (int i = 0; i < row.Length; i++)
                            row[i] = Convert(reader.GetValue(i), reader.GetDataTypeName(i));
                        rows.Add(row);
                        // SingleRow is the only CommandBehavior flag that changes anything in this
                        // stub, while the provider also honours flags such as CloseConnection.
                        if (behavior == CommandBehavior.SingleRow)
                            break;
                    }
                    return new SqlCeDataReader(columns, rows);
                }
        }

        /// <summary>
        /// Gives a value the type SQL Server Compact gives its declared column type.
        /// </summary>
        private static object Convert(object value, string declaredType)
        {
            if (value == null || value is DBNull)
                return DBNull.Value;
            string type = (declaredType ?? string.Empty).ToLowerInvariant();
            if (type == "bit")
                return System.Convert.ToBoolean(value);
            if (type == "bigint")
                return System.Convert.ToInt64(value);
            if (type.StartsWith("nvarchar") || type.StartsWith("nchar") || type.StartsWith("ntext"))
                return System.Convert.ToString(value);
            return value;
        }
    }

    public sealed class SqlCeDataReader
    {
        private readonly Dictionary<string, int> columns;
        private readonly List<object[]> rows;
        private int current = -1;

        internal SqlCeDataReader(Dictionary<string, int> columns, List<object[]> rows)
        {
            this.columns = columns;
            this.rows = rows;
        }

        public bool Read()
        {
            current++;
            return current < rows.Count;
        }

        public object this[string name]
        {
            get
            {
                int index;
                if (!columns.TryGetValue(name, out index))
                    throw new IndexOutOfRangeException(name);
                return rows[current][index];
            }
        }

        public object this[int index]
        {
            get { return rows[current][index]; }
        }
    }
}
