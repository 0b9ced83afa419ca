/*
 * Kinds of client session, serialized by name through StringEnumConverter instead of as integers.
 */
namespace TsmWebService.API.UTA.Objects
{
    using Newtonsoft.Json.Converters;
    using Newtonsoft.Json;

    [JsonConverter(typeof(StringEnumConverter))]
    public enum SessionType
    {
        Desktop,
        Mobile,
        Dashboard
    }
}
