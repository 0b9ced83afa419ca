/*
 * Supplier reuses Customer's table, key and fields, narrowing rows with Type = 2.
 */
namespace TsmWebService.DAL.Tsm6
{
    public class Supplier : Customer
    {
        public override string Where => "Type = 2";
    }
}
