/*
 * Servcard holds one record of the Servcard table, a name it gets from the inherited Table default
 * built from the class name. It is keyed by Servcardid rather than Seq and has no Where filter.
 * Almost every field is nullable, so a value left unset stays null instead of becoming zero, false
 * or a default date.
 */
using System;

namespace TsmWebService.DAL.Tsm6
{
    /// <summary>
    /// Only Key and KeyName are overridden. Where and the append, update and delete function names
    /// come from Tsm6Object, and the inherited Seq is still a member even though Key no longer
    /// reads it.
    /// </summary>
    public class Servcard : Tsm6Object
    {
        /// <summary>
        /// Servcardid is int?, so Key boxes the int. When Servcardid is null, Key is null as well,
        /// unlike the string keys of the other record classes.
        /// </summary>
        public override IComparable Key => Servcardid;
        /// <summary>
        /// KeyName names Servcardid, the same property Key reads, so the two agree on which field
        /// identifies the row.
        /// </summary>
        public override string KeyName => "Servcardid";

        /// <summary>
        /// Nullable bool: null stays apart from false, so a field never set is not read as false.
        /// </summary>
        public bool? Accepted { get; set; }
        public string Action { get; set; }
        /// <summary>
        /// Nullable DateTime: null stands for no value, rather than DateTime.MinValue.
        /// </summary>
        public DateTime? Alert { get; set; }
        public DateTime? Allocated { get; set; }
        /// <summary>
        /// Nullable decimal: null stays apart from 0, so an unset amount is not taken as zero.
        /// </summary>
        public decimal? Allowance { get; set; }
        public bool? Amtinctax { get; set; }
        public string Analysis { get; set; }
        public decimal? Approved { get; set; }
        /// <summary>
        /// Ap_txnid keeps its underscore and mixed case exactly; a property's declared name is what
        /// reflection reports.
        /// </summary>
        public string Ap_txnid { get; set; }
        public string Billcont { get; set; }
        public string Billcust { get; set; }
        public decimal? Billhours { get; set; }
        public string Billing { get; set; }
        public decimal? Bmargin { get; set; }
        public string Booknumber { get; set; }
        /// <summary>
        /// From here most names are lower case while those above start upper case. C# names are
        /// case-sensitive, so budcost and Budcost would be different properties.
        /// </summary>
        public decimal? budcost { get; set; }
        public decimal? budsell { get; set; }
        public string carrier { get; set; }
        public decimal? cartons { get; set; }
        public decimal? ccmarkup { get; set; }
        public string cemail { get; set; }
        public bool? checkround { get; set; }
        /// <summary>
        /// cinvtype, invtype, labtype and mattype are decimal? rather than int, so they accept
        /// fractional values as well as null.
        /// </summary>
        public decimal? cinvtype { get; set; }
        public decimal? cjretfrom { get; set; }
        public bool? commenced { get; set; }
        public DateTime? commtime { get; set; }
        public string company { get; set; }
        public string consnote { get; set; }
        public string contact { get; set; }
        public decimal? contingenc { get; set; }
        public decimal? cost2 { get; set; }
        public DateTime? created { get; set; }
        public string createdby { get; set; }
        public string crmresult { get; set; }
        public bool? crmupd { get; set; }
        public string currency { get; set; }
        public string custcont { get; set; }
        public string customerid { get; set; }
        public string custref { get; set; }
        public DateTime? date { get; set; }
        public DateTime? datecomp { get; set; }
        public string deflabtype { get; set; }
        public string defloc { get; set; }
        public decimal? delivery { get; set; }
        public string dept { get; set; }
        public DateTime? despatch { get; set; }
        public decimal? discamt { get; set; }
        public DateTime? dispatch { get; set; }
        public decimal? duration { get; set; }
        public string email { get; set; }
        public string employeeid { get; set; }
        public DateTime? estcdate { get; set; }
        public decimal? estcost { get; set; }
        public decimal? estpartcst { get; set; }
        public string fault { get; set; }
        public string fax { get; set; }
        public decimal? fclbtotal { get; set; }
        public decimal? fcparts { get; set; }
        public decimal? fctotal { get; set; }
        public decimal? fixedprice { get; set; }
        public decimal? flatrate { get; set; }
        /// <summary>
        /// float is a C# keyword, so the @ prefix is needed to declare it; the property's name
        /// itself is float, which is what reflection and serializers see.
        /// </summary>
        public decimal? @float { get; set; }
        /// <summary>
        /// group is only a contextual keyword, used in query expressions, so it needs no @ here.
        /// </summary>
        public string group { get; set; }
        public bool? incvar { get; set; }
        public bool? invoiced { get; set; }
        public decimal? iexpenses { get; set; }
        public decimal? ilabcost { get; set; }
        public decimal? invtotal { get; set; }
        public decimal? invtype { get; set; }
        public decimal? ipartcost { get; set; }
        public DateTime? jobdate { get; set; }
        public string jobname { get; set; }
        public string jobnote { get; set; }
        public string jobsubtype { get; set; }
        public string jobtype { get; set; }
        public decimal? labcost { get; set; }
        public decimal? labhours { get; set; }
        public decimal? labour { get; set; }
        public decimal? labpct { get; set; }
        public decimal? labtype { get; set; }
        public DateTime? lastupdate { get; set; }
        public string lastuser { get; set; }
        /// <summary>
        /// latitude and longitude are decimal?, keeping exact decimal digits rather than binary
        /// floating point.
        /// </summary>
        public decimal? latitude { get; set; }
        public decimal? lbbasecost { get; set; }
        public decimal? lbcost { get; set; }
        public decimal? lbhours { get; set; }
        public decimal? lbtotal { get; set; }
        public string logemp { get; set; }
        public string loggedby { get; set; }
        public decimal? longitude { get; set; }
        public decimal? lstageseq { get; set; }
        public decimal? ltaxamt { get; set; }
        public decimal? ltaxamt2 { get; set; }
        public decimal? mainseq { get; set; }
        public string mano { get; set; }
        public decimal? matmarkup { get; set; }
        public decimal? mattype { get; set; }
        public bool? mincharge { get; set; }
        public string mobile { get; set; }
        public bool? mretend { get; set; }
        public decimal? mretenp { get; set; }
        public bool? mretenw { get; set; }
        public bool? multiloc { get; set; }
        public string navid { get; set; }
        public string navstatus { get; set; }
        public bool? nopda { get; set; }
        public bool? nopdaptime { get; set; }
        public string note { get; set; }
        public string ordernumbe { get; set; }
        public decimal? ori_retn { get; set; }
        public string other { get; set; }
        public string other2 { get; set; }
        public string other3 { get; set; }
        public string other4 { get; set; }
        public string other5 { get; set; }
        public decimal? partcost { get; set; }
        public decimal? parts { get; set; }
        public string paytype { get; set; }
        public bool? pcretn { get; set; }
        public decimal? pduration { get; set; }
        public string phone { get; set; }
        public string prefix { get; set; }
        public string priority { get; set; }
        public decimal? ptaxamt { get; set; }
        public decimal? ptaxamt2 { get; set; }
        public decimal? ptbasecost { get; set; }
        public bool? ptpct { get; set; }
        public decimal? qlabour { get; set; }
        public decimal? qparts { get; set; }
        public decimal? qparttot { get; set; }
        public bool? quick { get; set; }
        public bool? quote { get; set; }
        public decimal? quoteincpl { get; set; }
        public DateTime? quotewon { get; set; }
        public string rano { get; set; }
        public DateTime? recall { get; set; }
        public DateTime? received { get; set; }
        public string reference { get; set; }
        public decimal? retainage { get; set; }
        public decimal? retained { get; set; }
        public decimal? retdays { get; set; }
        public decimal? retention { get; set; }
        public decimal? rev { get; set; }
        public decimal? rounding { get; set; }
        public string sales { get; set; }
        public string salestax { get; set; }
        public string schedtypes { get; set; }
        public decimal? schservfee { get; set; }
        public decimal? sctotal { get; set; }
        public bool? sendpda { get; set; }
        public DateTime? sentpda { get; set; }
        /// <summary>
        /// Servcardid is the only int field in the class; changing its type changes the boxed type
        /// that Key hands back for comparison.
        /// </summary>
        public int? Servcardid { get; set; }
        public string servicecod { get; set; }
        public decimal? servicefee { get; set; }
        public string servreques { get; set; }
        public string signature { get; set; }
        public string signedby { get; set; }
        public string siteid { get; set; }
        public string sitenote { get; set; }
        public string sitepcode { get; set; }
        public string sitestate { get; set; }
        public string sitesub { get; set; }
        public string source { get; set; }
        public string start1 { get; set; }
        public string start2 { get; set; }
        public string statuscode { get; set; }
        public decimal? taxamt { get; set; }
        public decimal? taxamt2 { get; set; }
        public string taxcode { get; set; }
        public decimal? taxrate { get; set; }
        public decimal? taxrate2 { get; set; }
        public decimal? timeseq { get; set; }
        public decimal? totquote { get; set; }
        /// <summary>
        /// type and date are ordinary identifiers in C#, not keywords, so they need no @.
        /// </summary>
        public string type { get; set; }
        public bool? updtotal { get; set; }
        public bool? uplpilot { get; set; }
    }
}
