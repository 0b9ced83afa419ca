using System;
using System.Collections.Generic;
using System.Linq;
using TsmWebService.API;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Http;
using static TsmWebService.Util;

namespace TsmWebService.API.UTA.Objects
{   

    public class Query{
        private Object _key;

        public Guid? Guid {get;set;}

        public IList<string> Tables {get; set;}

        public IList<string> Fields {get;set;}

        public IList<string> Where {get;set;}

        public IList<Object> Parameters {get;set;}

        static private IDictionary<string, string> IntegerKeyMap {get;set;}

        static private IDictionary<string, string> StringKeyMap {get;set;}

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

        public String FieldString {
            get {
                if(this.Fields.Count() == 0)
                    return " * ";
                else if(Fields.Count == 1)
                    return Fields.First();

                return String.Join(", ", Fields);
            }
        }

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
        
        public Object Key {
            get {
                return this._key;
            } set {

                if(int.TryParse(value as string, out int result) && IntegerKeyMap.ContainsKey(Table))
                    this._key = result;
                else if(StringKeyMap.ContainsKey(Table))
                    this._key = value;
                else
                    this._key = result;
            }
        }

        private void Init() {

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

        public Query() {
            Init();

            Fields = new List<string>();

            Parameters = new List<Object>();

            Where = new List<string>();

            Tables = new List<string>();
        }

        public Query(IQueryCollection queryParams) {

            Init();

            Fields = queryParams.Where(p => p.Key.Equals("f", StringComparison.OrdinalIgnoreCase))
                .SelectMany(p => p.Value).ToList();

            Where = queryParams.Where(p => p.Key.Equals("w", StringComparison.OrdinalIgnoreCase))
                .SelectMany(p => p.Value).ToList();

            Parameters = new List<Object>();    
            
            Tables = new List<string>();
        }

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

                if(int.TryParse(keyString, out int result)) {

                    IntegerKeyMap.TryGetValue(table, out String column);

                    if(String.IsNullOrWhiteSpace(column))
                        column = "seq";

                    this.Where.Insert(0, column + " = " + keyString);

                } else {

                    StringKeyMap.TryGetValue(table, out String column);

                    this.Where.Insert(0, column + " = '" + keyString.Replace("'", "''") + "'");
                }
            }

            var result1 = "SELECT " + this.FieldString + " FROM " + table;

            if(HasWhere)
                result1 += " WHERE " + WhereString;

            return result1;
        }
    }
}
