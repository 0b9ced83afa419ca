/*
 * Converts backend call results into what the REST layer returns: XML strings become JSON text,
 * and two-dimensional COM arrays become row objects or JSON. It also builds COM arrays from
 * dictionaries sent to the backend. Each converter takes an IApiResult, rewrites its Value in
 * place and returns the same instance. A Value that is the boolean false of a failed call is left
 * as it is. The COM conversions go through Tsm6Table, a read-only view whose first array row holds
 * column names; Tsm6TableRow, Tsm6TableEnum and Tsm6TableRowEnum expose it as a list of
 * dictionaries that read cells straight from the array, and each step logs elapsed time through a
 * Timer made here when none is passed.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Xml.Serialization;
using System.Xml.Linq;
using System.Linq;
using Newtonsoft.Json;

using DataAccess = TsmWebService.DAL.Tsm6;
using System.Collections;
using TsmWebService.Common.Data.Tsm6;

namespace TsmWebService.API.Tsm6 
{
    public class Common
    {
        /// <summary>
        /// Parses the XML string in Value, serializes its last node with the root object omitted,
        /// strips the single outer property that wraps the rows, and brackets a non-array result
        /// when forceArray is set.
        /// </summary>
        public static IApiResult XmlToJson(IApiResult apiResult, Timer timer = null, bool forceArray = true)
        {
            timer = timer ?? new Timer("C# XML to JSON");
            // Any value other than boolean false counts as success; false passes through
            // unchanged, so callers still see the failed call.
            if ((apiResult.Value is bool == false) || ((bool)apiResult.Value) == true)
            {
                timer.Log("C# XML to JSON Conversion Starting");
                var xml = XDocument.Parse(apiResult.Value as string);
                var json = JsonConvert.SerializeXNode(xml.LastNode, Newtonsoft.Json.Formatting.None, true);
                // Both indexes are one past the character found, so a missing character gives 0.
                // For {"row":[{"a":1}]}, ':' is at 6 and '[' at 7, giving 7 and 8; since 8 > 7 the
                // text after the colon minus the closing brace is kept, [{"a":1}]. For
                // {"row":{"a":1}} there is no '[', so {"a":1} is kept. Only when '[' comes before
                // the first ':' is the JSON kept whole.
                var startArray = json.IndexOf("[") + 1;
                var startProperty = json.IndexOf(":") + 1;
                if (startArray > startProperty || startArray == 0)
                    apiResult.Value = json.Substring(startProperty, json.Length - startProperty - 1);
                else
                    apiResult.Value = json;
                // The value is wrapped whenever it is not an array, even when a '[' appears inside
                // it, such as in a single row whose text holds one.
                if (!((string)apiResult.Value).StartsWith("["))
                {
                    // JSON text null has no ':' or '[', so the substring from position 0 drops its
                    // last character and leaves "nul"; that case becomes empty, and with
                    // forceArray the final value is [].
                    if (object.Equals(apiResult.Value, "nul"))
                        apiResult.Value = string.Empty;
                    if (forceArray)
                        apiResult.Value = "[" + apiResult.Value + "]";
                }

                timer.Log("JSON conversion complete");
            }
            else
            {
                timer.Log("Result is false, call failed");
            }
            return apiResult;
        }

        /// <summary>
        /// Replaces a COM two-dimensional array in Value with its first data row as a Tsm6TableRow.
        /// </summary>
        public static IApiResult ComArrayToObject(IApiResult apiResult, Timer timer = null)
        {
            timer = timer ?? new Timer("Converting COM Array to Object");
            if ((apiResult.Value is bool == false) || ((bool)apiResult.Value) == true)
            {
                var value = apiResult.Value as object[,];
                // Anything that is not an object[,], including null or a string, takes this branch
                // and yields an empty object rather than an error.
                if (value == null)
                {
                    apiResult.Value = new object();
                    timer?.Log("Object is empty");
                }
                else
                {
                    // Only the first data row is kept; an array with only a header row becomes an
                    // empty object.
                    apiResult.Value = new Tsm6Table(value).FirstOrDefault() ?? new object();

                    timer?.Log("Object converted");
                }
            }
            else
            {
                timer.Log("Result is false, COM call failed");
            }
            return apiResult;
        }


        /// <summary>
        /// Like ComArrayToObject but keeps every data row: Value becomes a Tsm6Table that reads
        /// from the original array, or an empty list when Value is not an object[,].
        /// </summary>
        public static IApiResult ComArrayToObjectArray(IApiResult apiResult, Timer timer = null)
        {
            timer = timer ?? new Timer("Converting COM Array to Object");
            if ((apiResult.Value is bool == false) || ((bool)apiResult.Value) == true)
            {
                var value = apiResult.Value as object[,];
                if (value == null)
                {
                    apiResult.Value = new List<object>();
                    timer.Log("Object is empty");
                }
                else
                {
                    // The table holds the array itself, so later changes to the array show through
                    // its rows.
                    apiResult.Value = new Tsm6Table(value);
                    timer.Log("Object converted");
                }
            }
            else
            {
                timer.Log("Result is false, COM call failed");
            }
            return apiResult;
        }

        /// <summary>
        /// ComArrayToObjectArray rewrites apiResult in place and returns it, so converted and
        /// apiResult are the same object and the serialized text replaces the table.
        /// </summary>
        public static IApiResult ComArrayToJson(IApiResult apiResult, Timer timer = null, bool forceArray = true)
        {
            timer = timer ?? new Timer("Converting COM Array to JSON");
            var converted = ComArrayToObjectArray(apiResult, timer);

            // With forceArray false, a table of exactly one row is serialized as that row's object
            // instead of a one-element array; zero or several rows stay an array. A failed call's
            // false is not enumerable, skips this and becomes the JSON text false.
            if (forceArray == false)
            {
                if ((converted.Value as IEnumerable<object>)?.Count() == 1)
                {
                    converted.Value = (converted.Value as IEnumerable<object>).First();
                }
            }

            // The resolver camel-cases row keys as well as property names, and DateTime cells are
            // written as yyyyMMddHHmmss with no separators.
            JsonSerializerSettings serializerSettings = new JsonSerializerSettings
            {
                ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver(),
                DateFormatString = "yyyyMMddHHmmss"
            };

            apiResult.Value = JsonConvert.SerializeObject(converted.Value, serializerSettings);
            timer.Log("JSON conversion complete");
            return apiResult;
        }

        /// <summary>
        /// Puts column names down the first index and records along the second: value[k, 0] is the
        /// k-th name and value[k, r] is record r's value for it, with r counting from 1. Two
        /// records with keys a and b give a 2 by 3 array. Names come only from the first
        /// dictionary; an empty list makes First() throw, and a later dictionary lacking one of
        /// those names throws when indexed. DictionaryToComArray and Tsm6Table run names along the
        /// second index instead.
        /// </summary>
        public static object[,] DictionaryListToComArray(IList<IDictionary<string, object>> dictList)
        {
            var keys = dictList.First().Keys.ToList<string>();
            object[,] value = new object[keys.Count, dictList.Count + 1];

            for (int key_idx = 0; key_idx < keys.Count; key_idx++)
            {
                value[key_idx, 0] = keys[key_idx];
            }

            for (int d_idx = 1; d_idx <= dictList.Count; d_idx++)
            {
                for (int key_idx = 0; key_idx < keys.Count; key_idx++)
                {
                    value[key_idx, d_idx] = dictList[d_idx - 1][keys[key_idx]];
                }
            }
            return value;
        }

        /// <summary>
        /// Builds the header-plus-one-row layout that Tsm6Table reads: row 0 holds keys and row 1
        /// values, in the dictionary's enumeration order. {name: x, qty: 2} gives [0,0]=name,
        /// [0,1]=qty, [1,0]=x, [1,1]=2; an empty dictionary gives a 2 by 0 array.
        /// </summary>
        public static object[,] DictionaryToComArray(IDictionary<string, object> dict)
        {
            object[,] value = new object[2, dict.Count];
            var i = 0;
            foreach(var kv in dict)
            {
                value[0, i] = kv.Key;
                value[1, i] = kv.Value;
                i++;
            }
            return value;
        }

        /// <summary>
        /// Serializes with an XmlSerializer for the runtime type, so a null argument fails at
        /// GetType().
        /// </summary>
        public static string GetXMLFromObject(Object o)
        {
            StringWriter sw = new StringWriter();
            XmlTextWriter tw = null;
            try
            {
                XmlSerializer serializer = new XmlSerializer(o.GetType());
                tw = new XmlTextWriter(sw);
                serializer.Serialize(tw, o);
            }
            catch (Exception ) { throw; }
            finally
            {
                sw.Close();
                if (tw != null)
                {
                    tw.Close();
                }
            }
            // StringWriter.ToString still returns the buffered text after the writer is closed.
            return sw.ToString();
        }

        /// <summary>
        /// Read-only list over a two-dimensional array whose first index is the row and second the
        /// column. The row at the lower bound holds column names and each later row is one record,
        /// exposed as a Tsm6TableRow. Bounds are read from the array, so arrays starting at 1 work;
        /// public indexes are zero-based offsets past the header row and the first column.
        /// </summary>
        public class Tsm6Table : IReadOnlyList<IReadOnlyDictionary<string, object>> 
        {
            public readonly object[,] ObjArray;
            /// <summary>
            /// Maps each column name to its actual array column index; when a name repeats, only
            /// its first column is mapped.
            /// </summary>
            public readonly IReadOnlyDictionary<string, int> KeyMap;
            /// <summary>
            /// Every column name in column order, duplicates included; Tsm6TableRowEnum reads it by
            /// position.
            /// </summary>
            public readonly IReadOnlyList<string> KeyList;
            public readonly int Cmin;
            public readonly int Cmax;
            public readonly int Rmin;
            public readonly int Rmax;

            public Tsm6Table(object[,] objArray)
            {
                if (objArray == null)
                    throw new System.IO.InvalidDataException("Value cannot be null");
                ObjArray = objArray;

                this.Cmin = ObjArray.GetLowerBound(1);
                this.Cmax = ObjArray.GetUpperBound(1);
                this.Rmin = ObjArray.GetLowerBound(0);
                this.Rmax = ObjArray.GetUpperBound(0);

                var keyMap = new Dictionary<string, int>(this.Cmax - this.Cmin + 1);
                var keyList = new List<string>(this.Cmax - this.Cmin + 1);

                for (int i = this.Cmin; i <= this.Cmax; i++)
                {
                    // A header cell that is not a string becomes a null key, which ContainsKey
                    // rejects with ArgumentNullException, so every header cell must be a string.
                    var key = ObjArray[this.Rmin, i] as string;
                    if (!keyMap.ContainsKey(key))
                        keyMap.Add(key, i);
                    keyList.Add(key);
                }
                KeyMap = keyMap;
                KeyList = keyList;
            }

            /// <summary>
            /// Each access builds a new row view; the index is not checked until a cell is read,
            /// when the array throws IndexOutOfRangeException.
            /// </summary>
            public IReadOnlyDictionary<string, object> this[int index] { get { return new Tsm6TableRow(this, index); } }
            /// <summary>
            /// Converts the name to a zero-based column offset so the positional indexer can add
            /// Cmin back; an unknown name throws KeyNotFoundException.
            /// </summary>
            public object this[string col, int row] { get { return this[KeyMap[col] - Cmin, row]; } }
            /// <summary>
            /// The +1 skips the header row: for rows 1..3 and columns 1..2, this[0, 0] reads
            /// ObjArray[2, 1].
            /// </summary>
            public object this[int col, int row] { get { return ObjArray[row + Rmin + 1, col + Cmin]; } }
            /// <summary>
            /// Counts data rows only, so rows 1..3 give 2 and a header-only array gives 0.
            /// </summary>
            public int Count { get { return Rmax - Rmin; } }
            public bool IsReadOnly { get { return true; } }

            public IEnumerator<IReadOnlyDictionary<string, object>> GetEnumerator()
            {
                return new Tsm6TableEnum(this);
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return new Tsm6TableEnum(this);
            }
        }
        /// <summary>
        /// Dictionary view of one record; Row is the zero-based data row, and each cell is read
        /// from the table on every access.
        /// </summary>
        public class Tsm6TableRow : IReadOnlyDictionary<string, object> 
        {
            public readonly Tsm6Table Table;
            int Row;
            public Tsm6TableRow(Tsm6Table table, int row)
            {
                this.Table = table;
                this.Row = row;
            }
            public object this[string key] { get { return Table[key, Row]; } }
            public object this[int idx] { get { return Table[idx, Row]; } }
            /// <summary>
            /// Keys and Values go through KeyMap, so a repeated column name appears once, with the
            /// first column's value.
            /// </summary>
            public IEnumerable<string> Keys { get { return Table.KeyMap.Keys; } }
            public IEnumerable<object> Values { get { return Table.KeyMap.Select(k => Table[k.Key, Row]); }}
            /// <summary>
            /// Counts columns rather than distinct keys, so it exceeds the number of Keys when
            /// names repeat, matching what enumeration yields.
            /// </summary>
            public int Count { get { return Table.Cmax - Table.Cmin + 1; } }

            public bool ContainsKey(string key)
            {
                return Table.KeyMap.ContainsKey(key);
            }

            public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
            {
                return new Tsm6TableRowEnum(this);
            }

            /// <summary>
            /// Unknown names give null and false instead of the KeyNotFoundException the indexer
            /// throws.
            /// </summary>
            public bool TryGetValue(string key, out object value)
            {
                int idx;
                if (Table.KeyMap.TryGetValue(key, out idx))
                {
                    value = this[key];
                    return true;
                }
                value = null;
                return false;
            }
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return new Tsm6TableRowEnum(this);
            }
        }

        /// <summary>
        /// Walks data rows from offset 0 to Count - 1 and builds a fresh Tsm6TableRow on every read
        /// of Current; interface covariance lets the table return it as an IEnumerator of
        /// IReadOnlyDictionary.
        /// </summary>
        public class Tsm6TableEnum : IEnumerator<Tsm6TableRow> 
        {
            public readonly Tsm6Table Table;
            int CurIdx;
            public Tsm6TableEnum(Tsm6Table table)
            {
                this.Table = table;
                // Starts before the first row, so MoveNext must be called before Current.
                this.CurIdx = -1;
            }
            public Tsm6TableRow Current { get { return new Tsm6TableRow(Table, CurIdx); } }

            object System.Collections.IEnumerator.Current { get { return new Tsm6TableRow(Table, CurIdx); } }

            public void Dispose()
            {

            }

            public bool MoveNext()
            {
                CurIdx++;
                if (CurIdx >= Table.Count)
                    return false;
                return true;
            }

            public void Reset()
            {
                CurIdx = -1;
            }
        }

        /// <summary>
        /// Enumerates one row by column position, pairing each KeyList name with the cell at that
        /// offset, so repeated column names each yield their own value.
        /// </summary>
        public class Tsm6TableRowEnum : IEnumerator<KeyValuePair<string, object>> 
        {
            public readonly Tsm6TableRow TableRow;
            int CurIdx;

            public Tsm6TableRowEnum(Tsm6TableRow tableRow)
            {
                this.TableRow = tableRow;
                this.CurIdx = -1;
            }

            public KeyValuePair<string, object> Current { get { return new KeyValuePair<string, object>(TableRow.Table.KeyList[CurIdx], TableRow[CurIdx]); } }
            object System.Collections.IEnumerator.Current { get { return Current; } }
            public void Dispose()
            {

            }

            public bool MoveNext()
            {
                CurIdx++;
                if (CurIdx >= TableRow.Count)
                    return false;
                return true;
            }

            public void Reset()
            {
                CurIdx = -1;
            }
        }

        /// <summary>
        /// Normalizes arguments in place before dispatch: numeric values become double, values
        /// Util.TryCast accepts as string are replaced by Util.ToAscii's result, and others stay.
        /// Each argument is logged after conversion. A null list fails with status 400, but the
        /// message reaches the caller only through a Result it passed in, since one made here is
        /// not returned.
        /// </summary>
        public static bool CheckArguments(IList<object> parameters, Result result, Timer timer)
        {
            timer = timer ?? new Timer("Enumerating Parameters");
            result = result ?? new Result();
            if (parameters == null)
            {
                result.result = false;
                result.message = "Invalid argument list";
                result.status = 400;
                return false;
            }

            for (int i = 0; i < parameters.Count(); i++)
            {
                if (Util.IsNumericType(parameters[i]))
                {
                    parameters[i] = Convert.ToDouble(parameters[i]);
                }
                else if (Util.TryCast(parameters[i], out string s))
                {
                    parameters[i] = Util.ToAscii(s);
                }
                timer.Log("{0}: {1}", i, parameters[i]);
            }
            return true;
        }
    }
}
