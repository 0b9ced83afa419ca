/*
 * Reads and writes demo records through the /tsm6rest entity routes with one login token, using
 * the shared fixture host. Listing with field and filter parameters, reading by numeric key, and a
 * full create, update, read and delete cycle on one customer are covered.
 */
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace TsmWebService.Tests
{
    [Collection("Service")]
    public class RecordTests
    {
        private readonly ServiceFixture _service;

        public RecordTests(ServiceFixture service)
        {
            _service = service;
        }

        [Fact]
        public async Task RecordsAreReadAndWrittenByEntityType()
        {
            var token = await _service.LoginAsync();
            const string rest = "/tsm6rest/v1/demo/";

            // Each f parameter picks a returned field, and w holds the URL-encoded filter
            // custtype='TRADE'. Field names come back upper-case, and CUSTTYPE was not asked for,
            // so it is absent even though the filter uses it.
            var list = await _service.SendAsync(HttpMethod.Get, rest + "customer?f=customerid&f=orgname&w=custtype%3D%27TRADE%27", token: token);
            Assert.Single(list["result"]);
            Assert.Equal("ACME", (string)list["result"][0]["CUSTOMERID"]);
            Assert.Null(list["result"][0]["CUSTTYPE"]);

            var job = await _service.SendAsync(HttpMethod.Get, rest + "servcard/1002", token: token);
            Assert.Equal("Service air conditioner", (string)job["result"]["ACTION"]);
            // servcard keys must be numeric, so "abc" fails with 500 and a message naming the key
            // and entity.
            var notANumber = await _service.SendAsync(HttpMethod.Get, rest + "servcard/abc", token: token);
            Assert.Equal(500, (int)notANumber["status"]);
            Assert.StartsWith("Key 'abc' of servcard is not a number", (string)notANumber["message"]);

            // Creating answers 201, and update, read and delete then act on the key INITECH. The
            // final read answers false rather than a record, which shows the delete took effect.
            var created = await _service.SendAsync(HttpMethod.Post, rest + "customer", new { customerid = "INITECH", orgname = "Initech", custtype = "TRADE" }, token);
            Assert.Equal(201, (int)created["status"]);
            Assert.True((bool)(await _service.SendAsync(HttpMethod.Put, rest + "customer/INITECH", new { orgname = "Initech Ltd" }, token))["result"]);
            Assert.Equal("Initech Ltd", (string)(await _service.SendAsync(HttpMethod.Get, rest + "customer/INITECH", token: token))["result"]["ORGNAME"]);
            Assert.True((bool)(await _service.SendAsync(HttpMethod.Delete, rest + "customer/INITECH", token: token))["result"]);
            Assert.False((bool)(await _service.SendAsync(HttpMethod.Get, rest + "customer/INITECH", token: token))["result"]);
        }
    }
}
