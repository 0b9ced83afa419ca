/*
 * Builds a parameterized SQL SELECT from request parameters: f values become the field list, w
 * values become where clauses, and SelectString checks every name and clause against strict
 * patterns before joining them. Clause values are moved into Parameters and replaced by @p0, @p1
 * and so on in clause order, so the text and the parameter list must be used together. Two shared
 * maps, filled once under a lock by whichever constructor runs first, give the key column a table
 * uses for numeric or text keys; tables in neither fall back to seq.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using TsmWebService.API;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Http;
using static TsmWebService.Util;

namespace TsmWebService.API.UTA.Objects
{   

    public class Query{
        /// <summary>
        /// Set only through Key: an int for numeric-key tables and for tables in neither map, the
        /// value as given for text-key tables.
        /// </summary>
        private Object _key;

        public Guid? Guid {get;set;}

        public IList<string> Tables {get; set;}

        public IList<string> Fields {get;set;}

        public IList<string> Where {get;set;}

        public IList<Object> Parameters {get;set;}

        static private IDictionary<string, string> IntegerKeyMap {get;set;}

        static private IDictionary<string, string> StringKeyMap {get;set;}

        static private readonly object InitLock = new object();

        /// <summary>
        /// Accepts one word or star, or a comma list of them with optional spaces; dots, quotes and
        /// brackets all fail, so qualified names are rejected.
        /// </summary>
        static private readonly Regex NameList = new Regex(@"^\s*(\*|\w+)(\s*,\s*(\*|\w+))*\s*$");

        /// <summary>
        /// Matches exactly one comparison: a word, one operator (LIKE in any case), and either
        /// single-quoted text with doubled quotes inside or an optionally negative integer or
        /// decimal. AND, OR or extra text fails the match, so compound conditions must arrive as
        /// separate w values.
        /// </summary>
        static private readonly Regex WhereClause = new Regex(@"^\s*(?<name>\w+)\s*(?<op><>|!=|<=|>=|=|<|>|LIKE)\s*(?<value>'(?:[^']|'')*'|-?\d+(?:\.\d+)?)\s*$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Table is the first entry of Tables; setting it adds to an empty list or replaces that
        /// entry, and does nothing when it already matches ignoring case. Every constructor creates
        /// Tables, so it is never null here.
        /// </summary>
        public string Table {
            get {
                return Tables.FirstOrDefault();
            } set {
                if(Tables.Count() > 0 && Tables[0].Equals(value, StringComparison.OrdinalIgnoreCase))
                    return;

                if(Tables.Count() == 0) {
                    Tables.Add(value);

                    return;
                }

                Tables[0] = value;
            }
        }
        
        public Boolean HasWhere => this.Where.Count == 0 ? false : true;

        public string WhereString {
            get {
                if(Where.Count() > 1)
                    return "(" + String.Join(") AND (", Where) + ")";
                else
                    return Where.FirstOrDefault();
            }
        }

        /// <summary>
        /// No fields selects every column; each f value may itself be a comma list, checked by
        /// Names, and several values are joined with commas.
        /// </summary>
        public String FieldString {
            get {
                if(this.Fields.Count() == 0)
                    return " * ";
                else if(Fields.Count == 1)
                    return Names(Fields.First());

                return String.Join(", ", Fields.Select(Names));
            }
        }

        /// <summary>
        /// Looks up the column through the numeric map when the key passes the int check and
        /// through the text map when it passes the string check; other keys, or tables in neither
        /// map, fall back to seq.
        /// </summary>
        public String KeyString  {
            get {
                String keyName;
                if(TryCastValue(this._key, out int num) && IntegerKeyMap.TryGetValue(Table, out keyName))
                    return keyName;

                else if(TryCast(this._key, out string str) && StringKeyMap.TryGetValue(Table, out keyName)) 
                    return keyName;

                else
                    return "seq";
            }
        }
        
        /// <summary>
        /// Only string input can become an int, since any other type makes value as string null and
        /// the parse fail. Examples: 42 on servcard stores int 42, ABC on customer stores ABC, ABC
        /// on a table in neither map throws, 42 on such a table stores int 42. Table must be set
        /// first, because the map lookups throw on a null table name.
        /// </summary>
        public Object Key {
            get {
                return this._key;
            } set {

                if(int.TryParse(value as string, out int result) && IntegerKeyMap.ContainsKey(Table))
                    this._key = result;
                else if(StringKeyMap.ContainsKey(Table))
                    this._key = value;
                else if(!int.TryParse(value as string, out result))
                    throw new ArgumentException($"Key '{value}' of {Table} is not a number", "value");
                else
                    this._key = result;
            }
        }

        /// <summary>
        /// The lock keeps two first constructions running together from building a map twice or
        /// adding a duplicate entry; both maps match table names ignoring case.
        /// </summary>
        private void Init() {

            lock(InitLock) {

                if(IntegerKeyMap == null) {
                    IntegerKeyMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                    IntegerKeyMap.Add("servcard", "servcardid");

                    IntegerKeyMap.Add("invoices", "invnumber");
                }
            
                if(StringKeyMap == null) {
                
                    StringKeyMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    
                    StringKeyMap.Add("employ", "employeeid");
                
                    StringKeyMap.Add("customer", "customerid");

                    StringKeyMap.Add("code", "codeid");

                    StringKeyMap.Add("orders", "ordernumbe");
                
                }
            }
        }

        /// <summary>
        /// Every list starts empty, so the query selects all columns with no filter until the lists
        /// are filled.
        /// </summary>
        public Query() {
            Init();

            Fields = new List<string>();

            Parameters = new List<Object>();

            Where = new List<string>();

            Tables = new List<string>();
        }

        /// <summary>
        /// Collects every f and w parameter, matching keys ignoring case; repeated keys each add an
        /// entry, so two w values give two clauses joined by AND. Parameters start empty because
        /// SelectString rebuilds them from the clauses.
        /// </summary>
        public Query(IQueryCollection queryParams) {

            Init();

            Fields = queryParams.Where(p => p.Key.Equals("f", StringComparison.OrdinalIgnoreCase))
                .SelectMany(p => p.Value).ToList();

            Where = queryParams.Where(p => p.Key.Equals("w", StringComparison.OrdinalIgnoreCase))
                .SelectMany(p => p.Value).ToList();

            Parameters = new List<Object>();    
            
            Tables = new List<string>();
        }

        /// <summary>
        /// Lookups of f, w and p use the dictionary's own key comparison; p values are copied in,
        /// but SelectString overwrites Parameters from the where clauses.
        /// </summary>
        public Query(IDictionary<string, IEnumerable<string>> queryParams) {

            Init();            

            if(queryParams.TryGetValue("f", out IEnumerable<string> fields))
                Fields = new List<string>(fields);
            else
                Fields = new List<string>();

            if(queryParams.TryGetValue("w", out IEnumerable<string> wheres))
                Where = new List<string>(wheres);
            else
                Where = new List<string>();

            if(queryParams.TryGetValue("p", out IEnumerable<string> parameters))
                Parameters = new List<object>(parameters);
            else
                Parameters = new List<Object>();

            Tables = new List<string>();
        }

        public String SelectString(String table, Object key = null) {

            var keyString = key as string;

            if(keyString != null) {

                // Example: table servcard with key 17 adds servcardid = 17; table customer with
                // key AB'C adds customerid = 'AB''C'.
                if(int.TryParse(keyString, out int result)) {

                    IntegerKeyMap.TryGetValue(table, out String column);

                    // A numeric key on a table outside the numeric map compares against seq,
                    // matching the fallback in KeyString.
                    if(String.IsNullOrWhiteSpace(column))
                        column = "seq";

                    this.Where.Insert(0, column + " = " + keyString);

                } else {

                    StringKeyMap.TryGetValue(table, out String column);

                    this.Where.Insert(0, column + " = '" + keyString.Replace("'", "''") + "'");
                }
            }

            // Each where clause is a name, an operator and a value; the value is sent as the
            // parameter @p0, @p1 and so on, and names must be plain words.
            var clauses = Where.Select(w => WhereClause.Match(w)).ToList();

            if(clauses.Any(m => !m.Success))
                throw new ArgumentException("A where clause must be a name, an operator and a quoted text or a number", "w");

            // Quoted values lose their quotes and escaping, numbers are parsed, so the clauses a =
            // 'x' and b > 5 give the parameters x and long 5, in clause order.
            Parameters = clauses.Select(m => Value(m.Groups["value"].Value)).ToList();

            // Each clause is rebuilt from its name and operator plus @p and its index; input
            // spacing is dropped and the operator keeps the case it was typed in.
            Where = clauses.Select((m, i) => m.Groups["name"].Value + " " + m.Groups["op"].Value + " @p" + i).ToList();

            // Field and table names go through Names, which throws for anything other than words,
            // stars and commas.
            var selectString = "SELECT " + this.FieldString + " FROM " + Names(table);

            if(HasWhere)
                selectString += " WHERE " + WhereString;

            return selectString;
        }

        /// <summary>
        /// Returns the input unchanged when it is valid so it can be used inline; null counts as
        /// invalid.
        /// </summary>
        private static string Names(string names) {

            if(names == null || !NameList.IsMatch(names))
                throw new ArgumentException($"'{names}' is not a name or a list of names", "names");

            return names;
        }

        /// <summary>
        /// Receives only text captured by WhereClause. Quoted text loses its outer quotes and has
        /// doubled quotes collapsed; whole numbers that fit a long stay long, and decimals or
        /// integers too large for long become double, parsed with the invariant culture so the dot
        /// is always the decimal separator.
        /// </summary>
        private static object Value(string literal) {

            if(literal.StartsWith("'"))
                return literal.Substring(1, literal.Length - 2).Replace("''", "'");

            if(long.TryParse(literal, out long number))
                return number;

            return double.Parse(literal, CultureInfo.InvariantCulture);
        }
    }
}
