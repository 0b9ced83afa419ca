/*
 * Exercises the shared hosted service end to end: how a login picks its data source, redirecting
 * plain HTTP to HTTPS, serving pre-compressed static files, delaying every answer with a ping
 * setting, and removing sessions in the background. Every test except the ping one uses the
 * ServiceFixture host of the "Service" collection, so they share one server, its temporary folders
 * and its session store. Folders such as late and gone are added under Sources while the host is
 * already running. This lets the tests show that automatic discovery sees data sources created
 * after startup.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace TsmWebService.Tests
{
    [Collection("Service")]
    public class PipelineTests
    {
        private readonly ServiceFixture _service;

        public PipelineTests(ServiceFixture service)
        {
            _service = service;
        }

        [Fact]
        public async Task DataSourcesComeFromAllowedAutoAndDefault()
        {
            Assert.Equal("shop", (string)(await _service.LoginAnswerAsync("shop"))["dataSource"]["id"]);
            // The late folder appears only after the host has started, and the route names it
            // "Late", so this login passes only if new Auto folders are found later and route
            // segments match folder names regardless of case.
            ServiceFixture.CopyDemo(Path.Combine(ServiceFixture.Sources, "late", "TSM"));
            Assert.Equal("late", (string)(await _service.LoginAnswerAsync("Late"))["dataSource"]["id"]);

            // No data source is called unknown, so the login falls back to Tsm6:Default, which the
            // fixture sets to demo.
            var unknown = await _service.LoginAnswerAsync("unknown");
            Assert.Equal("demo", (string)unknown["dataSource"]["id"]);
            // The fixture sets Tsm6:Timeouts:Idle to 5, and the answer reports it in milliseconds,
            // so 5 becomes 5000.
            Assert.Equal(5000, (double)unknown["idleTimeout"]);
            // The fixture does not set a call timeout, so this is the value the service reports
            // when none is configured.
            Assert.Equal(30000, (double)unknown["callTimeout"]);

            // A path in the body outranks the route segment: "any" names nothing, yet the session
            // opens on the other folder.
            var byPath = await _service.LoginAnswerAsync("any", Path.Combine(ServiceFixture.Sources, "other", "TSM"));
            Assert.Equal("other", (string)byPath["dataSource"]["id"]);
            // A path that lies under no configured or discovered source is refused with 403
            // instead of falling back to the default.
            var badPath = await _service.SendAsync(HttpMethod.Post, "/tsm6/v1/demo/session", new { user = new { id = "jsmith", password = "secret" }, dataSource = new { path = "/no/such/source" } });
            Assert.Equal(403, (int)badPath["status"]);
        }

        [Fact]
        public async Task HttpFromAnotherAddressIsRedirectedToHttps()
        {
            // CreateClient makes the factory build its test server, so Server can be used right
            // after it.
            _service.CreateClient();
            var http = await _service.Server.SendAsync(c =>
            {
                c.Request.Method = "GET";
                c.Request.Host = new HostString("tsm.example");
                c.Request.Path = "/version";
                c.Connection.LocalIpAddress = IPAddress.Loopback;
                c.Connection.RemoteIpAddress = IPAddress.Parse("127.0.0.2");
            });
            Assert.Equal(301, http.Response.StatusCode);
            Assert.Equal("https://tsm.example/version", (string)http.Response.Headers["Location"]);
            // An explicit port 80 on the host is dropped from the redirect target, so the Location
            // header stays the same as before.
            var port80 = await _service.Server.SendAsync(c =>
            {
                c.Request.Method = "GET";
                c.Request.Host = new HostString("tsm.example:80");
                c.Request.Path = "/version";
                c.Connection.RemoteIpAddress = IPAddress.Parse("127.0.0.2");
            });
            Assert.Equal("https://tsm.example/version", (string)port80.Response.Headers["Location"]);

            // A request that is already HTTPS is served normally and carries the
            // Strict-Transport-Security header.
            var https = await _service.Server.SendAsync(c =>
            {
                c.Request.Method = "GET";
                c.Request.Scheme = "https";
                c.Request.Path = "/version";
                c.Connection.RemoteIpAddress = IPAddress.Parse("127.0.0.2");
            });
            Assert.Equal(200, https.Response.StatusCode);
            Assert.Equal("max-age=31536000", (string)https.Response.Headers["Strict-Transport-Security"]);
        }

        [Fact]
        public async Task PreCompressedFilesAnswerGzipRequests()
        {
            // The fixture wrote "plain" to app.js and "zipped" to app.js.gz, so each body shows
            // which file was sent.
            var client = _service.CreateClient();
            var request = new HttpRequestMessage(HttpMethod.Get, "/app.js");
            request.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("gzip"));
            var zipped = await client.SendAsync(request);
            Assert.Equal("zipped", await zipped.Content.ReadAsStringAsync());
            Assert.Equal("gzip", Assert.Single(zipped.Content.Headers.ContentEncoding));

            var plain = await client.GetAsync("/app.js");
            Assert.Equal("plain", await plain.Content.ReadAsStringAsync());
            // The gzip answer must keep the content type of app.js, not take the one implied by
            // the .gz name.
            Assert.Equal(plain.Content.Headers.ContentType.MediaType, zipped.Content.Headers.ContentType.MediaType);
        }

        [Fact]
        public async Task PingDelaysEveryAnswer()
        {
            // Binding port 0 lets the system choose a free port. The listener is stopped again so
            // the child process can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // A separate process is needed because Ping has to be set at startup. It gets the same
            // worker stub and Auto folder as the fixture, plus Ping 800.
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = ServiceFixture.Root };
            foreach (var argument in new[] { Path.Combine(AppContext.BaseDirectory, "TsmWebService.dll"), "--urls", url, "--Ping", "800",
                "--Worker:Path", Path.Combine(ServiceFixture.Repository, "stubs", "tsmworker.exe"), "--Tsm6:Auto:0", ServiceFixture.Sources })
                start.ArgumentList.Add(argument);
            using (var process = Process.Start(start))
            using (var client = new HttpClient { BaseAddress = new Uri(url) })
            {
                try
                {
                    // The child may take a while to start listening, so /version is polled up to
                    // 100 times, 200 ms apart, about 20 seconds in all, until it answers.
                    for (int i = 0; i < 100; i++)
                    {
                        try
                        {
                            await client.GetStringAsync("/version");
                            break;
                        }
                        catch (HttpRequestException)
                        {
                            await Task.Delay(200);
                        }
                    }
                    // Only the second request is timed, so startup cost is left out. The
                    // in-process fixture gives a baseline without a ping.
                    var watch = Stopwatch.StartNew();
                    await client.GetStringAsync("/version");
                    var delayed = watch.ElapsedMilliseconds;
                    watch.Restart();
                    await _service.CreateClient().GetStringAsync("/version");
                    var plain = watch.ElapsedMilliseconds;
                    // A delay of 800 ms allows for some timing slack below and above. Requiring
                    // the baseline times four to stay below it shows the slowness comes from the
                    // ping, not a slow machine.
                    Assert.InRange(delayed, 780, 3000);
                    Assert.True(plain * 4 < delayed, plain + " ms without ping, " + delayed + " ms with it");
                }
                finally
                {
                    // Kill(true) ends the whole process tree, and it sits in finally so the child
                    // is stopped even when an assertion fails.
                    process.Kill(true);
                }
            }
        }

        [Fact]
        public async Task HousekeepingRemovesIdleSessionsAndTheSessionsOfADataSourceThatIsDown()
        {
            // This demo session is opened first and not touched again until the end, so it can
            // time out while the gone source is being tested.
            var idle = await _service.LoginAsync();
            var folder = ServiceFixture.CopyDemo(Path.Combine(ServiceFixture.Sources, "gone", "TSM"));
            var gone = await _service.LoginAsync("gone");
            // The helper returns the status of an isalive call on the gone route, which is the
            // session's data source.
            Func<string, Task<int>> status = async token => (int)(await _service.SendAsync(HttpMethod.Post, "/tsm6/v1/gone/call", new { function = "isalive", arguments = new object[0] }, token))["status"];
            Assert.Equal(200, await status(gone));

            // Deleting the parent of the TSM folder, Sources/gone, takes the data source down. The
            // loop polls every 500 ms for up to 25 seconds until its session stops answering 200.
            Directory.Delete(Path.GetDirectoryName(folder), true);
            var watch = Stopwatch.StartNew();
            while (await status(gone) == 200 && watch.Elapsed < TimeSpan.FromSeconds(25))
                await Task.Delay(500);
            Assert.Equal(401, await status(gone));

            // By now the idle session has been unused for the polling time plus 11 seconds, well
            // past the 5-second idle timeout set by the fixture.
            await Task.Delay(TimeSpan.FromSeconds(11));
            Assert.Equal(401, await status(idle));
        }
    }
}
