/*
 * Integration tests that log in through the shared ServiceFixture and call server functions over
 * HTTP, checking each answer against the demo data source's rows. Most go through CallAsync, whose
 * value the asserts treat as the function's result. Error cases use SendAsync and read status and
 * message from the answer. All tests share one fixture and so one data source, and some write to
 * it.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TsmWebService.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection share one ServiceFixture instance and do not run in
    /// parallel with each other.
    /// </summary>
    [Collection("Service")]
    public class CallTests
    {
        /// <summary>
        /// Ordered by customerid so row indexes are stable: ACME is row 0 and GLOBEX row 1 in the
        /// demo data.
        /// </summary>
        private const string Customers = "SELECT customerid, orgname FROM customer ORDER BY customerid";
        private readonly ServiceFixture _service;

        public CallTests(ServiceFixture service)
        {
            _service = service;
        }

        [Fact]
        public async Task CallAnswersTheFunctionsResult()
        {
            var token = await _service.LoginAsync();
            Assert.Equal("Demo Services", (string)await _service.CallAsync(token, "v_find", "company"));
        }

        [Fact]
        public async Task TsmQueryAnswersByItsReturnType()
        {
            var token = await _service.LoginAsync();
            // With no format, or with false, the call is expected to answer the row count, 2,
            // instead of text.
            Assert.Equal(2, (int)await _service.CallAsync(token, "tsm_query", Customers));
            Assert.Equal(2, (int)await _service.CallAsync(token, "tsm_query", Customers, false));

            // ARRAY, JSON and XML are all expected back as a JSON array of row objects keyed by
            // lower-case column names.
            var array = JArray.Parse((string)await _service.CallAsync(token, "tsm_query", Customers, "ARRAY"));
            Assert.Equal("Acme Corporation", (string)array[0]["orgname"]);
            var json = JArray.Parse((string)await _service.CallAsync(token, "tsm_query", Customers, "JSON"));
            Assert.Equal("GLOBEX", (string)json[1]["customerid"]);
            var xml = JArray.Parse((string)await _service.CallAsync(token, "tsm_query", Customers, "XML"));
            Assert.Equal("Globex Pty Ltd", (string)xml[1]["orgname"]);
            // A single row must still come back as a one-element array, and a value holding square
            // brackets must pass through unchanged.
            var single = JArray.Parse((string)await _service.CallAsync(token, "tsm_query", Customers + " LIMIT 1", "XML"));
            Assert.Single(single);
            var bracket = JArray.Parse((string)await _service.CallAsync(token, "tsm_query", "SELECT action || ' [urgent]' AS action FROM servcard LIMIT 1", "XML"));
            Assert.Equal("Replace pump [urgent]", (string)Assert.Single(bracket)["action"]);

            // Format true is expected to give the raw XML text, with rows in query order.
            var raw = (string)await _service.CallAsync(token, "tsm_query", Customers, true);
            Assert.StartsWith("<VFPData><row><customerid>ACME</customerid>", raw);
        }

        [Fact]
        public async Task WorkerFunctionsAnswerFromTheDataSource()
        {
            var token = await _service.LoginAsync();
            // The worker answers check_login with a row number or -1; the call is expected to turn
            // that into a boolean.
            Assert.True((bool)await _service.CallAsync(token, "check_login", "JSMITH", "secret"));
            Assert.False((bool)await _service.CallAsync(token, "check_login", "JSMITH", "wrong"));
            // Record results are indexed by upper-case column names, as in the header row that the
            // data layer builds.
            Assert.Equal("Acme Corporation", (string)(await _service.CallAsync(token, "get_record", "customer", "", "ACME", "customerid"))["ORGNAME"]);
            // Row 1 is PART, since LAB sorts first.
            Assert.Equal("Parts", (string)(await _service.CallAsync(token, "get_records", "SELECT * FROM code WHERE codeid IN ('LAB', 'PART') ORDER BY codeid"))[1]["DESCRIPTION"]);
            Assert.Equal("Customer", (string)await _service.CallAsync(token, "get_label", "customerid"));
            // The label array is expected keyed by field name.
            var labels = await _service.CallAsync(token, "get_label_array", "customerid", "servcardid");
            Assert.Equal("Job Number", (string)labels["servcardid"]);
            // No arguments are passed here, so the worker-state array that check_syswatch takes
            // must come from the service.
            Assert.True((bool)await _service.CallAsync(token, "check_syswatch"));
            Assert.True((bool)await _service.CallAsync(token, "isalive"));
        }

        [Fact]
        public async Task TsmXferFileAnswersAFileOfTheDataSourceFolder()
        {
            var token = await _service.LoginAsync();
            // The answer is the file's bytes in Base64, compared against the demo folder's
            // tsm.sql.
            var content = (string)await _service.CallAsync(token, "tsm_xfer_file", "tsm.sql");
            Assert.Equal(File.ReadAllBytes(Path.Combine(ServiceFixture.Sources, "demo", "TSM", "tsm.sql")), Convert.FromBase64String(content));

            var missing = await _service.SendAsync(HttpMethod.Post, "/tsm6/v1/demo/call", new { function = "tsm_xfer_file", arguments = new[] { "nothing.txt" } }, token);
            Assert.Equal(400, (int)missing["status"]);
            Assert.Equal("File 'nothing.txt' does not exist", (string)missing["message"]);
        }

        [Fact]
        public async Task TsmToXmldsIsCachedPerFirstArgument()
        {
            var token = await _service.LoginAsync();
            var select = "SELECT codeid FROM code WHERE codeid LIKE 'C%'";
            Assert.DoesNotContain("CACHED", (string)await _service.CallAsync(token, "tsm_toxmlds", select));
            // Inserts codeid CACHED, which matches the LIKE 'C%' filter, with names in row 0 and
            // values in row 1.
            Assert.True((bool)await _service.CallAsync(token, "create_record", "code", new[] { new[] { "codeid" }, new[] { "CACHED" } }));
            // This query runs after the insert yet must miss the new row, because the cached
            // answer for this exact text is reused; the trailing space below makes a new cache key
            // and a fresh query.
            Assert.DoesNotContain("CACHED", (string)await _service.CallAsync(token, "tsm_toxmlds", select));
            Assert.Contains("CACHED", (string)await _service.CallAsync(token, "tsm_toxmlds", select + " "));
        }

        [Fact]
        public async Task RecordFunctionsWriteTheDataSource()
        {
            var token = await _service.LoginAsync();
            Assert.True((bool)await _service.CallAsync(token, "create_record", "code", new[] { new[] { "codeid", "description" }, new[] { "TRAVEL", "Travel" } }));
            Assert.True((bool)await _service.CallAsync(token, "update_record", "code", new[] { new[] { "description" }, new[] { "Travel time" } }, "TRAVEL", "codeid"));
            Assert.Equal("Travel time", (string)(await _service.CallAsync(token, "get_record", "code", "description", "TRAVEL", "codeid"))["DESCRIPTION"]);
            Assert.True((bool)await _service.CallAsync(token, "delete_record", "code", "TRAVEL", "codeid"));
            // Deleting again affects no row and so answers false.
            Assert.False((bool)await _service.CallAsync(token, "delete_record", "code", "TRAVEL", "codeid"));
        }

        [Fact]
        public async Task TsmLinkdocSavesTheAttachmentInTheArchiveFolder()
        {
            var token = await _service.LoginAsync();
            var content = Convert.ToBase64String(new byte[] { 1, 2, 3 });
            Assert.True((bool)await _service.CallAsync(token, "tsm_linkdoc", 1001, content, "report.pdf"));
            // The second save under the same name is expected as 'report (1).pdf'; job 0 goes to
            // MailAttachments instead of TSMArchive/J_<job>.
            Assert.True((bool)await _service.CallAsync(token, "tsm_linkdoc", 1001, content, "report.pdf"));
            Assert.True((bool)await _service.CallAsync(token, "tsm_linkdoc", 0, content, "mail.txt"));

            var folder = Path.Combine(ServiceFixture.Sources, "demo", "TSM");
            Assert.True(File.Exists(Path.Combine(folder, "TSMArchive", "J_1001", "report.pdf")));
            Assert.True(File.Exists(Path.Combine(folder, "TSMArchive", "J_1001", "report (1).pdf")));
            Assert.True(File.Exists(Path.Combine(folder, "MailAttachments", "mail.txt")));

            // 16 MiB of seeded random bytes checks that a large Base64 payload is saved byte for
            // byte.
            var large = new byte[16 * 1024 * 1024];
            new Random(1).NextBytes(large);
            Assert.True((bool)await _service.CallAsync(token, "tsm_linkdoc", 1002, Convert.ToBase64String(large), "photo.jpg"));
            Assert.Equal(large, File.ReadAllBytes(Path.Combine(folder, "TSMArchive", "J_1002", "photo.jpg")));

            // A relative name that climbs out of the archive is refused with status 500 and must
            // write nothing.
            var outside = await _service.SendAsync(HttpMethod.Post, "/tsm6/v1/demo/call", new { function = "tsm_linkdoc", arguments = new object[] { 1001, content, "../../escape.txt" } }, token);
            Assert.Equal(500, (int)outside["status"]);
            Assert.StartsWith("Attachment file name must stay inside the archive folder", (string)outside["message"]);
            Assert.False(File.Exists(Path.Combine(folder, "escape.txt")));
        }

        [Fact]
        public async Task ACallWithNoFunctionIsABadRequest()
        {
            var token = await _service.LoginAsync();
            // A body with arguments but no function is rejected with 400.
            var call = await _service.SendAsync(HttpMethod.Post, "/tsm6/v1/demo/call", new { arguments = new object[0] }, token);
            Assert.Equal(400, (int)call["status"]);
        }

        [Fact]
        public async Task BatchCallAnswersEachCallsResult()
        {
            var token = await _service.LoginAsync();
            var request = new HttpRequestMessage(HttpMethod.Post, "/tsm6/v1/demo/batchcall");
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            // Raw JSON keeps company and label as the call names; each answer sits under
            // calls.<name>.result.result.
            request.Content = new StringContent("{\"calls\":{\"company\":{\"function\":\"v_find\",\"arguments\":[\"company\"]},\"label\":{\"function\":\"get_label\",\"arguments\":[\"customerid\"]}}}", System.Text.Encoding.UTF8, "application/json");
            var batch = JObject.Parse(await (await _service.CreateClient().SendAsync(request)).Content.ReadAsStringAsync());
            Assert.Equal("Demo Services", (string)batch["calls"]["company"]["result"]["result"]);
            Assert.Equal("Customer", (string)batch["calls"]["label"]["result"]["result"]);

            // A single call lacking arguments makes the whole batch answer 400.
            var noArguments = await _service.SendAsync(HttpMethod.Post, "/tsm6/v1/demo/batchcall", new { calls = new { company = new { function = "v_find" }, label = new { function = "get_label", arguments = new[] { "customerid" } } } }, token);
            Assert.Equal(400, (int)noArguments["status"]);
        }
    }
}
