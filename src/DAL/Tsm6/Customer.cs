/*
 * Customer maps rows of the Customer table, keyed by Customerid; Supplier inherits this and adds a
 * row filter.
 */
using System;

namespace TsmWebService.DAL.Tsm6
{
    public class Customer : Tsm6Object
    {
        public override string Table => "Customer";
        public override IComparable Key => Customerid;
        public override string KeyName => "Customerid";
        public string Customerid { get; set; }
        public string Orgname { get; set; }
        public string Custtype { get; set; }
    }
}
