using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using DataLinkSharedClasses;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StandIns;
using Xunit;

namespace DataLink.Tests
{
    /// <summary>One run of the service's SIS Central job, the service started and checked in as ServiceTests does over its
    /// state (data source 100: PostgreSQL through the datalink_test DSN) with the requests, types and queries of
    /// tests/data/siscentral/requests.json; the pages go to SIS Central receiver stand-ins (site-7/s3cret, and
    /// 1234/secret12345 for the old key format).</summary>
    public class SisCentralRun : IDisposable
    {
        /// <summary>
        /// Pages and OldKeysPages are the folders the two receivers are given. Log is read once,
        /// after checkIn returns, so later writes to the log file are not seen.
        /// </summary>
        public readonly string Pages, OldKeysPages, Log;
        private readonly ServiceTests service = new ServiceTests();
        private readonly List<HttpServer> receivers = new List<HttpServer>();

        public SisCentralRun()
        {
            Pages = Path.Combine(service.folder, "pages");
            OldKeysPages = Path.Combine(service.folder, "old-keys-pages");
            int receiver = FreePort(), oldKeysReceiver = FreePort();
            receivers.Add(SisCentralServer.Start(receiver, new[] { "site-7", "s3cret", Pages }));
            receivers.Add(SisCentralServer.Start(oldKeysReceiver, new[] { "1234", "secret12345", OldKeysPages }));
            // The placeholders are replaced in the raw JSON text before parsing, so the request
            // lists point at the ports just chosen.
            var requests = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "siscentral", "requests.json"))
                .Replace("{receiver}", receiver.ToString()).Replace("{oldKeysReceiver}", oldKeysReceiver.ToString()));
            // Each top-level property of requests.json replaces the service state entry under the
            // same key.
            foreach (var list in requests)
                service.state[list.Key] = list.Value;

            try
            {
                service.Start();
                service.Call("checkIn"); // the master delivers the requests; the service runs them before it returns
            }
            catch
            {
                Dispose(); // puts back the save paths ServiceTests moved
                throw;
            }

            Log = File.ReadAllText(Constants.logFilePath);
        }

        /// <summary>
        /// Binding to port 0 makes the system assign an unused loopback port. The port is read back
        /// from the endpoint, and the listener is stopped so the receiver can bind that port.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Stops the receivers before the service. The constructor also calls this when start or
        /// check-in throws.
        /// </summary>
        public void Dispose()
        {
            foreach (var receiver in receivers)
                receiver.Dispose();
            service.Dispose();
        }
    }

    /// <summary>
    /// IClassFixture makes xUnit build a single SisCentralRun for this class, so the service runs
    /// once and every test checks the same output.
    /// </summary>
    public class SisCentralTests : IClassFixture<SisCentralRun>
    {
        private readonly SisCentralRun run;

        public SisCentralTests(SisCentralRun run)
        {
            this.run = run;
        }

        /// <summary>
        /// Defaults to the main receiver's folder. DateParseHandling.None keeps dates as their
        /// original strings, so tests can match their prefix with StartsWith.
        /// </summary>
        private JObject Page(string resultID, int n, string folder = null)
        {
            var text = File.ReadAllText(Path.Combine(folder ?? run.Pages, resultID, "page" + n + ".json"));
            return JsonConvert.DeserializeObject<JObject>(text, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
        }

        [Fact]
        public void Requests_PostTheirRowsAsObjectsInPages_TheLastMarked()
        {
            // 1001 students: a page of 1000, then the last page of one.
            Assert.Equal(2, Directory.GetFiles(Path.Combine(run.Pages, "r-person")).Length);
            var first = Page("r-person", 1);
            // The metadata object is compared whole, so any extra or missing field fails.
            Assert.Equal(new JObject { ["pageNumber"] = 1, ["isLastPage"] = false, ["pageSize"] = 1000 }, first["metadata"]);
            var ada = first["body"][0];
            Assert.Equal("1", (string)ada["sourcedId"]["sourcedId"]);
            Assert.Equal("Ada", (string)ada["names"]["full"]["first"]);
            Assert.Equal("Lovelace", (string)ada["names"]["full"]["last"]);
            Assert.Equal("ada@school.example", (string)ada["contacts"]["emailPrimary"]);
            Assert.Equal("11", (string)ada["demographics"]["primary"]["_grade"]);
            Assert.True((bool)ada["roles"]["institutionRole"]["institutionRole"]["student"]["primaryRoleType"]);
            Assert.Equal(new JArray(new JObject { ["name"] = "nickname", ["type"] = "String", ["value"] = "Countess" }), ada["extensions"]);
            var last = Page("r-person", 2);
            Assert.True((bool)last["metadata"]["isLastPage"]);
            Assert.Equal("1001", (string)last["body"].Single()["sourcedId"]["sourcedId"]);

            var section = Page("r-course", 1)["body"].Single();
            Assert.Equal("Analytical Engines", (string)section["title"]);
            Assert.Equal(30, (int)section["maxNumberOfStudents"]);
            Assert.StartsWith("2024-09-01T00:00:00", (string)section["timeFrame"][0]["begin"]);
            Assert.Equal("room", (string)section["extensions"][0]["name"]);

            var memberships = Page("r-membership", 1)["body"];
            Assert.Equal("S-5", (string)memberships[0]["collectionSourcedId"]["sourcedId"]);
            Assert.Equal("1", (string)memberships[0]["member"]["personSourcedId"]["sourcedId"]);
            // The roles are checked in body order: the instructor row comes before the learner
            // row.
            Assert.Equal(new[] { "instructor", "learner" }, memberships.Select(m => (string)m["member"]["role"][0]["roleType"]));

            var custom = Page("r-custom", 1);
            Assert.True((bool)custom["metadata"]["isLastPage"]);
            Assert.Equal("A-1", (string)custom["body"].Single()["sourcedId"]["sourcedId"]);
            Assert.Equal("present", (string)custom["body"].Single()["status"]);
            Assert.StartsWith("2024-09-02T08:30:00", (string)custom["body"].Single()["day"]);
        }

        [Fact]
        public void Keys_AWrongSecretIsRefusedAndLogged_KeysNotInJsonUseTheOldFormat()
        {
            // The request with the wrong secret must leave no result folder behind.
            Assert.False(Directory.Exists(Path.Combine(run.Pages, "r-wrong")));
            // Everything from the first mention of r-wrong onward. Unauthorized is only looked for
            // before r-old starts, so the status is tied to r-wrong and not to the next request.
            var wrong = run.Log.Substring(run.Log.IndexOf("resultID:r-wrong"));
            Assert.Contains("Response status code:Unauthorized", wrong.Substring(0, wrong.IndexOf("Running request:r-old")));
            Assert.Contains("Page didn't upload correctly", wrong);

            Assert.Contains("Request keys are not in JSON format; using the old key format.", run.Log);
            // Requests using the old key format post to the second receiver, so their pages are
            // under OldKeysPages.
            Assert.Equal("S-5", (string)Page("r-old", 1, run.OldKeysPages)["body"].Single()["sourcedId"]["sourcedId"]);
        }

        [Fact]
        public void FailingQuery_IsLogged_AndTheNextRequestsStillRun()
        {
            Assert.Contains("No results due to error running the query.", run.Log);
            Assert.False(Directory.Exists(Path.Combine(run.Pages, "r-failing")));
            // The r-custom folder existing shows the run went on past the failed query.
            Assert.True(Directory.Exists(Path.Combine(run.Pages, "r-custom")));
        }
    }
}
