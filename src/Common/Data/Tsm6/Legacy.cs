namespace TsmWebService.Common.Data.Tsm6.Legacy
{
}

namespace TsmWebService.Common.Data.Extensions
{
}
