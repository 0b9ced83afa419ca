/*
 * Starts one in-process host for the whole test run, through the "Service" collection, and gives
 * the tests the helpers they use to call it. The constructor builds a unique temporary Root with
 * three data sources and a web root. ConfigureWebHost then points the host at that Root and at the
 * worker stub found in the repository. Every helper goes through SendAsync, which reads each
 * answer as a JSON envelope and checks its status against the HTTP status. DisposeAsync stops the
 * host before deleting Root.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TsmWebService.Tests
{
    /// <summary>
    /// The one host that all tests share (ApiService may be built once in a process), started
    /// against a copy of the demo data source in a folder of its own.
    /// </summary>
    public class ServiceFixture : WebApplicationFactory<Program>
    {
        /// <summary>
        /// Repository and Root are static, so test code can build paths from them before the host
        /// is created.
        /// </summary>
        public static readonly string Repository = FindRepository();
        /// <summary>
        /// A fresh GUID in the folder name keeps concurrent or leftover runs from sharing files.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "tsm-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string Sources = Path.Combine(Root, "sources");

        /// <summary>
        /// Auto finds demo and other (whose company differs), Allowed names shop on a
        /// lower-case path, and wwwroot holds app.js beside its app.js.gz.
        /// </summary>
        public ServiceFixture()
        {
            CopyDemo(Path.Combine(Sources, "demo", "TSM"));
            var other = CopyDemo(Path.Combine(Sources, "other", "TSM"));
            // This appended statement changes the company setting of other's database script, so
            // "other" answers differently from demo.
            File.AppendAllText(Path.Combine(other, "tsm.sql"), "UPDATE settings SET value = 'Other Services' WHERE name = 'company';");
            // The allowed copy sits outside Sources, so only the Allowed setting can reach it, and
            // its folder name is lower-case.
            CopyDemo(Path.Combine(Root, "allowed", "tsm"));
            Directory.CreateDirectory(Path.Combine(Root, "wwwroot"));
            File.WriteAllText(Path.Combine(Root, "wwwroot", "app.js"), "plain");
            File.WriteAllText(Path.Combine(Root, "wwwroot", "app.js.gz"), "zipped");
        }

        /// <summary>
        /// Walks up from the test binaries until it finds a folder holding stubs/sources, and takes
        /// that folder as the repository.
        /// </summary>
        private static string FindRepository()
        {
            var folder = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(folder.FullName, "stubs", "sources")))
                folder = folder.Parent;
            return folder.FullName;
        }

        /// <summary>
        /// Copies the demo data source, without its database, to the folder given.
        /// </summary>
        public static string CopyDemo(string to)
        {
            // File.Copy does not overwrite, so a target folder can be filled only once per run.
            // This is why tests that add sources use names no other test uses.
            var from = Path.Combine(Repository, "stubs", "sources", "demo", "TSM");
            Directory.CreateDirectory(to);
            foreach (var name in new[] { "TSM.EXE", "tsm.exe", "tsm.sql" })
                File.Copy(Path.Combine(from, name), Path.Combine(to, name));
            return to;
        }

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.UseSetting("Worker:Path", Path.Combine(Repository, "stubs", "tsmworker.exe"));
            // Auto:0 is the first entry of the Auto list, so Sources is the only folder searched
            // for data sources.
            builder.UseSetting("Tsm6:Auto:0", Sources);
            builder.UseSetting("Tsm6:Default", "demo");
            builder.UseSetting("Tsm6:Allowed:shop:Path", Path.Combine(Root, "allowed", "tsm"));
            // The idle timeout is given in seconds here and reported in milliseconds, so 5 becomes
            // 5000 in login answers.
            builder.UseSetting("Tsm6:Timeouts:Idle", "5");
            builder.UseWebRoot(Path.Combine(Root, "wwwroot"));
        }

        public override async ValueTask DisposeAsync()
        {
            // The host is stopped first, so its worker no longer uses the data source folders when
            // Root is deleted.
            await base.DisposeAsync();
            Directory.Delete(Root, true);
        }

        /// <summary>
        /// A string body is sent unchanged, so "" produces an empty JSON body. Any other body is
        /// serialized. A response that is not a JSON envelope fails JObject.Parse, and a mismatch
        /// between envelope status and HTTP status fails the assertion.
        /// </summary>
        public async Task<JObject> SendAsync(HttpMethod method, string url, object body = null, string token = null, string apiKey = null)
        {
            var request = new HttpRequestMessage(method, url);
            if (apiKey != null)
                request.Headers.Add("apiKey", apiKey);
            if (body != null)
                request.Content = new StringContent(body as string ?? JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            if (token != null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            var response = await CreateClient().SendAsync(request);
            var envelope = JObject.Parse(await response.Content.ReadAsStringAsync());
            Assert.Equal((int)response.StatusCode, (int)envelope["status"]);
            return envelope;
        }

        public async Task<JToken> LoginAnswerAsync(string source, string path = null)
        {
            // A null path is still serialized as dataSource.path: null, so the body always
            // includes a dataSource object.
            var login = await SendAsync(HttpMethod.Post, "/tsm6/v1/" + source + "/session", new { user = new { id = "jsmith", password = "secret" }, dataSource = new { path } });
            return login["result"];
        }

        public async Task<string> LoginAsync(string source = "demo")
        {
            return (string)(await LoginAnswerAsync(source))["token"];
        }

        public async Task<JToken> CallAsync(string token, string function, params object[] arguments)
        {
            // Calls always go to the demo route, and any status other than 200 fails the calling
            // test.
            var call = await SendAsync(HttpMethod.Post, "/tsm6/v1/demo/call", new { function, arguments }, token);
            Assert.Equal(200, (int)call["status"]);
            return call["result"];
        }
    }

    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
