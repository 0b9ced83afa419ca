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
            var login = await _service.SendAsync(HttpMethod.Post, "/tsm6/v1/demo/session", new { user = new { id = "jsmith", password = "secret" }, dataSource = new { }, type = "RM" });
            var session = login["result"];
            Assert.Matches("^[0-9a-f-]{36}$", (string)session["token"]);
            Assert.Equal("demo", (string)session["dataSource"]["id"]);
            Assert.Equal("6.0.0", (string)session["dataSource"]["version"]);
            Assert.Equal("Demo Services", (string)session["dataSource"]["name"]);
            Assert.Equal("Demo Services Pty Ltd", (string)session["dataSource"]["externalName"]);
            Assert.Equal("John Smith", (string)session["user"]["name"]);
            Assert.Null(session["user"]["password"]);
        }

        [Fact]
        public async Task LoginRefusesAWrongPasswordAndAMissingBody()
        {
            var wrong = await _service.SendAsync(HttpMethod.Post, "/tsm6/v1/demo/session", new { user = new { id = "jsmith", password = "wrong" }, dataSource = new { } });
            Assert.Equal(401, (int)wrong["status"]);
            Assert.Equal("Invalid password for user: JSMITH", (string)wrong["message"]);

            var empty = await _service.SendAsync(HttpMethod.Post, "/tsm6/v1/demo/session", "");
            Assert.Equal(400, (int)empty["status"]);
        }
    }
}
