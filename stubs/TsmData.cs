// Stand-in for the data of a data source folder: the SQLite file tsm.db, made from the folder's
// tsm.sql when it is missing. The automation servers' stand-ins read and write it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace TsmWebService
{
    internal static class TsmData
    {
        private static readonly object _createLock = new object();

        public static SqliteConnection Open(string folder)
        {
            var file = Path.Combine(folder, "tsm.db");
            lock (_createLock)
            {
                if (!File.Exists(file))
                {
                    var script = File.ReadAllText(Path.Combine(folder, "tsm.sql"));
                    var temp = file + ".tmp";
                    File.Delete(temp);
                    using (var create = Connect(temp, SqliteOpenMode.ReadWriteCreate))
                    using (var command = create.CreateCommand())
                    {
                        command.CommandText = script;
                        command.ExecuteNonQuery();
                    }
                    File.Move(temp, file);
                }
            }
            return Connect(file, SqliteOpenMode.ReadWrite);
        }

        private static SqliteConnection Connect(string file, SqliteOpenMode mode)
        {
            var builder = new SqliteConnectionStringBuilder { DataSource = file, Mode = mode, Pooling = false };
            var connection = new SqliteConnection(builder.ToString());
            connection.Open();
            return connection;
        }

        /// <summary>
        /// A command whose values are the parameters @p0, @p1 and so on.
        /// </summary>
        public static SqliteCommand Command(SqliteConnection connection, string sql, params object[] values)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("@p" + i, Plain(values[i]));
            return command;
        }

        /// <summary>
        /// The value as SQLite takes it: a convertible wrapper becomes its plain value.
        /// </summary>
        public static object Plain(object value)
        {
            if (value == null)
                return DBNull.Value;
            if (value is string || value.GetType().IsPrimitive || value is decimal || value is DateTime)
                return value;
            if (value is IConvertible convertible)
            {
                var code = convertible.GetTypeCode();
                return code == TypeCode.Empty || code == TypeCode.DBNull ? DBNull.Value : Convert.ChangeType(value, code);
            }
            return value.ToString();
        }

        public static string Name(object name)
        {
            return "\"" + Convert.ToString(name).Trim().Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// The rows of a query as a [row, column] array whose row 0 holds the column names in
        /// upper case.
        /// </summary>
        public static object[,] Table(SqliteCommand command)
        {
            var rows = new List<object[]>();
            string[] names;
            using (var reader = command.ExecuteReader())
            {
                names = new string[reader.FieldCount];
                for (int i = 0; i < names.Length; i++)
                    names[i] = reader.GetName(i).ToUpperInvariant();
                while (reader.Read())
                {
                    var row = new object[names.Length];
                    for (int i = 0; i < names.Length; i++)
                        row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    rows.Add(row);
                }
            }
            var table = new object[rows.Count + 1, names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                table[0, i] = names[i];
                for (int r = 0; r < rows.Count; r++)
                    table[r + 1, i] = rows[r][i];
            }
            return table;
        }

        /// <summary>
        /// Reads fields given as names in row 0 and values in row 1, either as a 2-D array or
        /// as a list of two rows.
        /// </summary>
        public static List<KeyValuePair<string, object>> Fields(object fields)
        {
            var result = new List<KeyValuePair<string, object>>();
            if (fields is object[,] array)
            {
                for (int i = array.GetLowerBound(1); i <= array.GetUpperBound(1); i++)
                    result.Add(new KeyValuePair<string, object>(Convert.ToString(array[array.GetLowerBound(0), i]), array[array.GetLowerBound(0) + 1, i]));
                return result;
            }
            var rows = new List<List<object>>();
            foreach (IEnumerable row in (IEnumerable)fields)
                rows.Add(row.Cast<object>().ToList());
            for (int i = 0; i < rows[0].Count; i++)
                result.Add(new KeyValuePair<string, object>(Convert.ToString(Plain(rows[0][i])), rows[1][i]));
            return result;
        }

        /// <summary>
        /// The data source folder from a worker-state array: row 0 names, row 1 values.
        /// </summary>
        public static string StatePath(object state)
        {
            var array = (object[,])state;
            for (int i = array.GetLowerBound(1); i <= array.GetUpperBound(1); i++)
            {
                if (string.Equals(array[0, i] as string, "path", StringComparison.OrdinalIgnoreCase))
                    return array[1, i] as string;
            }
            throw new ArgumentException("The worker state holds no path", "state");
        }
    }
}
