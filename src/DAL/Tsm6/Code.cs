/*
 * Code maps a record keyed by its Codeid string instead of the inherited Seq.
 */
namespace TsmWebService.DAL.Tsm6
{
    public class Code : Tsm6Object
    {
        public override System.IComparable Key => Codeid;
        public override string KeyName => "Codeid";
        public string Codeid { get; set; }
        public string Codetext { get; set; }
    }
}
