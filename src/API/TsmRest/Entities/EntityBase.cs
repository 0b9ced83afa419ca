/*
 * Abstract base holding readonly table metadata for an entity: table name and filter, the method
 * names used to add, save and delete rows, and a key type.
 */
using System;

namespace TsmWebService.API.TsmRest.Entities
{
    public abstract class EntityBase
    {        
        public readonly String TableName;

        public readonly String TableFilter;

        public readonly String AddMethod;

        public readonly String SaveMethod;

        public readonly String DeleteMethod;

        public  readonly Type KeyType;

        public EntityBase()
        {
            this.TableFilter = String.Empty;
            this.AddMethod = "tsm_append";
            this.SaveMethod = "tsm_tableupdate";
        }
    }
}
