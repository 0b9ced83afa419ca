/*
 * Department reads the Code table through the filter Type = 'Department', keeping the inherited
 * Seq key.
 */
namespace TsmWebService.DAL.Tsm6
{
    public class Department : Tsm6Object
    {
        public override string Table => "Code";
        public override string Where => "Type = 'Department'";
        public string Codeid { get; set; }
        public string Codetext { get; set; }
    }
}
