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
        public static readonly string Repository = FindRepository();
        public readonly string Sources = Path.Combine(Path.GetTempPath(), "tsm-tests-" + Guid.NewGuid().ToString("N"), "sources");

        public ServiceFixture()
        {
            CopyDemo("demo");
        }

        private static string FindRepository()
        {
            var folder = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(folder.FullName, "stubs", "sources")))
                folder = folder.Parent;
            return folder.FullName;
        }

        /// <summary>
        /// Copies the demo data source, without its database, under the Auto folder as id.
        /// </summary>
        public string CopyDemo(string id)
        {
            var from = Path.Combine(Repository, "stubs", "sources", "demo", "TSM");
            var to = Path.Combine(Sources, id, "TSM");
            Directory.CreateDirectory(to);
            foreach (var name in new[] { "TSM.EXE", "tsm.exe", "tsm.sql" })
                File.Copy(Path.Combine(from, name), Path.Combine(to, name));
            return to;
        }

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.UseSetting("Worker:Path", Path.Combine(Repository, "stubs", "tsmworker.exe"));
            builder.UseSetting("Tsm6:Auto:0", Sources);
            builder.UseSetting("Tsm6:Default", "demo");
        }

        public async Task<JObject> SendAsync(HttpMethod method, string url, object body = null, string token = null)
        {
            var request = new HttpRequestMessage(method, url);
            if (body != null)
                request.Content = new StringContent(body as string ?? JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            if (token != null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            var response = await CreateClient().SendAsync(request);
            var envelope = JObject.Parse(await response.Content.ReadAsStringAsync());
            Assert.Equal((int)response.StatusCode, (int)envelope["status"]);
            return envelope;
        }

        public async Task<string> LoginAsync(string source = "demo")
        {
            var login = await SendAsync(HttpMethod.Post, "/tsm6/v1/" + source + "/session", new { user = new { id = "jsmith", password = "secret" }, dataSource = new { } });
            return (string)login["result"]["token"];
        }
    }

    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
