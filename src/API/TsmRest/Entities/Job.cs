/*
 * Declares Job as an entity type that adds no members of its own and takes all of its table
 * metadata from EntityBase.
 */
using TsmWebService.API;
using TsmWebService.API.UTA.Objects;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using EntityBase = TsmWebService.API.TsmRest.Entities.EntityBase;

namespace TsmWebService.API.TsmRest.Entities
{
    public class Job : EntityBase
    {

    }
}
