// Stand-in for the worker exe's "worker" object, pooled on the service's threads: every call
// but executescript and isalive gets the worker-state array first, whose "path" names the data
// source folder, and runs on that folder's data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;

namespace TsmWebService
{
    public class TsmWorker
    {
        /// <summary>
        /// Only "RETURN _VFP.ProcessId" is sent: this object has no process of its own, so it is 0.
        /// </summary>
        public object executescript(object state, object script)
        {
            return 0;
        }

        public bool isalive()
        {
            return true;
        }

        public bool check_syswatch(object state)
        {
            return Directory.Exists(TsmData.StatePath(state));
        }

        public string v_find(object state, object name)
        {
            return Convert.ToString(Scalar(state, "SELECT value FROM settings WHERE name = @p0", name));
        }

        public string get_label(object state, object name)
        {
            return Convert.ToString(Scalar(state, "SELECT label FROM labels WHERE name = @p0", name));
        }

        public object[,] get_label_array(object state, object names)
        {
            var list = ((IEnumerable<object>)names).ToList();
            var labels = new object[2, list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                labels[0, i] = list[i];
                labels[1, i] = get_label(state, list[i]);
            }
            return labels;
        }

        /// <summary>
        /// The record whose keyfield holds key, with its column names in row 0; false when none
        /// matches. Empty fields give all columns.
        /// </summary>
        public object get_record(object state, object table, object fields, object key, object keyfield)
        {
            var select = string.IsNullOrWhiteSpace(Convert.ToString(fields)) ? "*" : Convert.ToString(fields);
            var sql = "SELECT " + select + " FROM " + TsmData.Name(table) + " WHERE " + TsmData.Name(keyfield) + " = @p0 LIMIT 1";
            var record = Query(state, sql, key);
            return record.GetLength(0) > 1 ? (object)record : false;
        }

        /// <summary>
        /// The first option names the format ("UTC", "ARRAY"); the rest are the values of @p0,
        /// @p1 and so on.
        /// </summary>
        public object[,] tsm_query_array(object state, object select, params object[] options)
        {
            return Query(state, Convert.ToString(select), options.Skip(1).ToArray());
        }

        public int tsm_query_count(object state, object select)
        {
            return Query(state, Convert.ToString(select)).GetLength(0) - 1;
        }

        /// <summary>
        /// The rows as JSON text, or as XML for "XML".
        /// </summary>
        public string tsm_query(object state, object select, object format)
        {
            if (Convert.ToString(format).StartsWith("XML", StringComparison.OrdinalIgnoreCase))
                return tsm_toxmlds(state, select);
            return JsonSerializer.Serialize(Rows(Query(state, Convert.ToString(select))));
        }

        public string tsm_toxmlds(object state, object select)
        {
            var root = new XElement("VFPData");
            foreach (var row in Rows(Query(state, Convert.ToString(select))))
                root.Add(new XElement("row", row.Select(c => new XElement(c.Key, c.Value))));
            return root.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// The employee's row number, or -1.
        /// </summary>
        public int check_login(object state, object id, object password)
        {
            var row = Scalar(state, "SELECT rowid FROM employ WHERE employeeid = @p0 AND password = @p1", id, password);
            return row == null ? -1 : Convert.ToInt32(row);
        }

        public bool create_record(object state, object table, object fields)
        {
            var values = TsmData.Fields(fields);
            var names = string.Join(", ", values.Select(v => TsmData.Name(v.Key)));
            var parameters = string.Join(", ", values.Select((v, i) => "@p" + i));
            return Execute(state, "INSERT INTO " + TsmData.Name(table) + " (" + names + ") VALUES (" + parameters + ")", values.Select(v => v.Value).ToArray());
        }

        public bool update_record(object state, object table, object fields, object key, object keyfield)
        {
            var values = TsmData.Fields(fields);
            var set = string.Join(", ", values.Select((v, i) => TsmData.Name(v.Key) + " = @p" + i));
            var arguments = values.Select(v => v.Value).Concat(new[] { key }).ToArray();
            return Execute(state, "UPDATE " + TsmData.Name(table) + " SET " + set + " WHERE " + TsmData.Name(keyfield) + " = @p" + values.Count, arguments);
        }

        public bool delete_record(object state, object table, object key, object keyfield)
        {
            return Execute(state, "DELETE FROM " + TsmData.Name(table) + " WHERE " + TsmData.Name(keyfield) + " = @p0", key);
        }

        private static object[,] Query(object state, string sql, params object[] values)
        {
            using (var connection = TsmData.Open(TsmData.StatePath(state)))
            using (var command = TsmData.Command(connection, sql, values))
                return TsmData.Table(command);
        }

        private static object Scalar(object state, string sql, params object[] values)
        {
            using (var connection = TsmData.Open(TsmData.StatePath(state)))
            using (var command = TsmData.Command(connection, sql, values))
                return command.ExecuteScalar();
        }

        private static bool Execute(object state, string sql, params object[] values)
        {
            using (var connection = TsmData.Open(TsmData.StatePath(state)))
            using (var command = TsmData.Command(connection, sql, values))
                return command.ExecuteNonQuery() > 0;
        }

        /// <summary>
        /// The data rows of a query array, each as lower-case column names and values.
        /// </summary>
        private static IEnumerable<Dictionary<string, object>> Rows(object[,] table)
        {
            for (int r = 1; r < table.GetLength(0); r++)
            {
                var row = new Dictionary<string, object>();
                for (int c = 0; c < table.GetLength(1); c++)
                    row.Add(((string)table[0, c]).ToLowerInvariant(), table[r, c]);
                yield return row;
            }
        }
    }
}
