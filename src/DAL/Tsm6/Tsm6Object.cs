/*
 * Tsm6Object gives each record class its defaults: the key Seq, a table named after the class, no
 * filter, and the TSM_Append, Tsm_TableUpdate and Tsm_Delete function names. Subclasses override
 * only what differs, and all of these are JsonIgnore so serialized output holds only data fields.
 */
using Newtonsoft.Json;
using System;

namespace TsmWebService.DAL.Tsm6
{
    public abstract class Tsm6Object
    {
        [JsonIgnore] public virtual IComparable Key => Seq;
        [JsonIgnore] public virtual string KeyName => "Seq";
        [JsonIgnore] public virtual string Table => GetType().Name;
        [JsonIgnore] public virtual string Where => string.Empty;
        [JsonIgnore] public bool HasWhere => !string.IsNullOrWhiteSpace(Where);

        [JsonIgnore] public virtual string CreateFuncName => "TSM_Append";
        [JsonIgnore] public virtual string SaveFuncName => "Tsm_TableUpdate";
        [JsonIgnore] public virtual string DeleteFuncName => "Tsm_Delete";
        /// <summary>
        /// Filled when a record is loaded, so the default Key finds its row.
        /// </summary>
        public int? Seq { get; set; }
    }
}
