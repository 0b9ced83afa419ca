/*
 * Checks the version endpoint, login answers and refusals, logout by either API, the envelopes for
 * missing or unknown sessions and unknown paths, and API-key calls without a login. All tests use
 * the shared fixture host. Logging out in one test leaves sessions opened by other tests
 * untouched.
 */
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace TsmWebService.Tests
{
    [Collection("Service")]
    public class SessionTests
    {
        private readonly ServiceFixture _service;

        public SessionTests(ServiceFixture service)
        {
            _service = service;
        }

        [Fact]
        public async Task VersionAnswersTheAssemblyVersion()
        {
            var version = await _service.CreateClient().GetStringAsync("/version");
            Assert.Equal(typeof(Program).Assembly.GetName().Version.ToString(), version);
        }

        [Fact]
        public async Task LoginAnswersTheSessionWithTheDataSourceSettings()
        {
            // The extra type field does not stop the login. The token must be 36 characters of hex
            // digits and hyphens, and the password must not be echoed back in the user.
            var login = await _service.SendAsync(HttpMethod.Post, "/tsm6/v1/demo/session", new { user = new { id = "jsmith", password = "secret" }, dataSource = new { }, type = "RM" });
            var session = login["result"];
            Assert.Matches("^[0-9a-f-]{36}$", (string)session["token"]);
            Assert.Equal("demo", (string)session["dataSource"]["id"]);
            Assert.Equal("6.0.0", (string)session["dataSource"]["version"]);
            Assert.Equal("Demo Services", (string)session["dataSource"]["name"]);
            Assert.Equal("Demo Services Pty Ltd", (string)session["dataSource"]["externalName"]);
            Assert.Equal("John Smith", (string)session["user"]["name"]);
            Assert.Null(session["user"]["password"]);

            // A body with no dataSource at all still resolves the source from the route segment.
            var noDataSource = await _service.SendAsync(HttpMethod.Post, "/tsm6/v1/demo/session", new { user = new { id = "jsmith", password = "secret" } });
            Assert.Equal("demo", (string)noDataSource["result"]["dataSource"]["id"]);
        }

        [Fact]
        public async Task LoginRefusesAWrongPasswordAndAMissingBody()
        {
            var wrong = await _service.SendAsync(HttpMethod.Post, "/tsm6/v1/demo/session", new { user = new { id = "jsmith", password = "wrong" }, dataSource = new { } });
            Assert.Equal(401, (int)wrong["status"]);
            // The refusal message shows the user id in upper case, though jsmith was sent in lower
            // case.
            Assert.Equal("Invalid password for user: JSMITH", (string)wrong["message"]);

            // An empty body and a body without a user are both refused with 400, not 401.
            var empty = await _service.SendAsync(HttpMethod.Post, "/tsm6/v1/demo/session", "");
            Assert.Equal(400, (int)empty["status"]);
            var noUser = await _service.SendAsync(HttpMethod.Post, "/tsm6/v1/demo/session", new { dataSource = new { } });
            Assert.Equal(400, (int)noUser["status"]);
        }

        [Fact]
        public async Task LogoutByEitherRouteEndsTheSession()
        {
            var token = await _service.LoginAsync();
            // The session is ended through the /tsm6 route and then rejected on the /tsm6rest
            // route, so both APIs share one session store.
            var logout = await _service.SendAsync(HttpMethod.Delete, "/tsm6/v1/demo/session/" + token, token: token);
            Assert.True((bool)logout["result"]);
            Assert.Equal(401, (int)(await _service.SendAsync(HttpMethod.Get, "/tsm6rest/v1/demo/customer", token: token))["status"]);

            token = await _service.LoginAsync();
            // The REST logout takes its token from the bearer header alone. Repeating it answers
            // 401 because the session is already gone.
            logout = await _service.SendAsync(HttpMethod.Delete, "/tsm6rest/v1/demo/session", token: token);
            Assert.True((bool)logout["result"]);
            Assert.Equal(401, (int)(await _service.SendAsync(HttpMethod.Delete, "/tsm6rest/v1/demo/session", token: token))["status"]);
        }

        [Fact]
        public async Task RequestsWithoutASessionAnswerTheUnauthorizedEnvelope()
        {
            // Having no Authorization header and sending a token no session holds give the same
            // status with different messages.
            var none = await _service.SendAsync(HttpMethod.Post, "/tsm6/v1/demo/call", new { function = "isalive" });
            Assert.Equal(401, (int)none["status"]);
            Assert.Equal("Unauthorized and no Authorization header provided", (string)none["message"]);

            var unknown = await _service.SendAsync(HttpMethod.Get, "/tsm6rest/v1/demo/customer", token: System.Guid.NewGuid().ToString());
            Assert.Equal(401, (int)unknown["status"]);
            Assert.Equal("Unauthorized with the provided Authorization header", (string)unknown["message"]);

            // Even a path with no handler answers with a JSON envelope, which names the path and
            // method.
            var missing = await _service.SendAsync(HttpMethod.Get, "/no/such/path");
            Assert.Equal(404, (int)missing["status"]);
            Assert.Equal("The path: '/no/such/path' has no handler for method: GET", (string)missing["message"]);
        }

        [Fact]
        public async Task AnApiKeyRequestGetsASessionOnTheDataSourceOfItsPath()
        {
            // An API key needs no login. The route segment picks the data source, so "other" and
            // "Other" both read the company name the fixture wrote into other's script.
            var other = await _service.SendAsync(HttpMethod.Post, "/tsm6/v1/other/call", new { function = "v_find", arguments = new[] { "company" } }, apiKey: "demo-key");
            Assert.Equal("Other Services", (string)other["result"]);
            var upper = await _service.SendAsync(HttpMethod.Post, "/tsm6/v1/Other/call", new { function = "v_find", arguments = new[] { "company" } }, apiKey: "demo-key");
            Assert.Equal("Other Services", (string)upper["result"]);

            var demo = await _service.SendAsync(HttpMethod.Get, "/tsm6rest/v1/demo/customer/ACME", apiKey: "demo-key");
            Assert.Equal("Acme Corporation", (string)demo["result"]["ORGNAME"]);
        }
    }
}
