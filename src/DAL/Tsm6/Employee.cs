/*
 * Employee maps the Employ table, whose name differs from the class name, and is keyed by its
 * Employeeid string.
 */
using System;

namespace TsmWebService.DAL.Tsm6
{
    public class Employee : Tsm6Object
    {
        public override IComparable Key => Employeeid;
        public override string KeyName => "Employeeid";
        public override string Table => "Employ";
        public string Employeeid { get; set; }
        public string Name { get; set; }
    }
}
