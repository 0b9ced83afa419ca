namespace TsmWebService.Common.Data.OData
{
    /// <summary>
    /// Source of the OData model that MetadataController is built with.
    /// </summary>
    public interface IEdmModelProvider
    {
    }

    public class EdmModelProvider : IEdmModelProvider
    {
    }
}
