/*
 * Starts a local HTTP server for an SIS API type on a free loopback port, points an executer from
 * QueryExecuter.getQueryExecuter at it, and checks its connection test, file exports and live
 * queries. Executer is the one helper that pairs a server with an executer, and each test disposes
 * the server it hands back. Connection results are collected by replacing the executer log's
 * forwardEvent. Exports are compared line by line with stored files, and live queries by their
 * JSON form. Two tests write their own data folders to force a failing page or many pages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using DataLinkSharedClasses;
using Newtonsoft.Json;
using StandIns;
using Xunit;

namespace DataLink.Tests
{
    /// <summary>The OneRoster, Learn and eSchoolData executers through QueryExecuter.getQueryExecuter against their
    /// stand-in servers (stubs/StandIns), started here on a free loopback port over tests/data/sis/&lt;api&gt;. The rows
    /// each export must write are in tests/data/sis/expected/&lt;dbType&gt;/&lt;export name&gt;.csv.</summary>
    [Collection("DataLink folder")]
    public class SisApiExecuterTests
    {
        /// <summary>
        /// Lies under the test assembly's base folder, so the data files must be copied to the
        /// build output.
        /// </summary>
        private static readonly string dataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "sis");

        // The stand-in's name, the URL the executer is given (after the port) and extra server arguments.
        private static readonly Dictionary<string, string[]> apis = new Dictionary<string, string[]>
        {
            { "OneRoster", new[] { "oneroster", "" } },
            { "Learn", new[] { "learn", "/learn", "2" } },
            { "eSchoolData", new[] { "eschooldata", "/api/v1" } },
        };

        /// <summary>
        /// The server always expects s3cret while the executer gets the secret passed in, so any
        /// other value makes authentication fail. The caller owns the returned server and must
        /// dispose it.
        /// </summary>
        private static QueryExecuter Executer(string dbType, string secret, out HttpServer server, string folder = null)
        {
            // Binding to port 0 lets the system pick a free port. The listener is stopped at once
            // so the server can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string[] api = apis[dbType];
            // The server gets the client id, the secret and the data folder, then any further
            // values from the apis entry, such as the "2" of the second entry.
            server = Program.Servers[api[0]](port, new[] { "district-client", "s3cret", folder ?? Path.Combine(dataFolder, api[0]) }.Concat(api.Skip(2)).ToArray());
            var labels = Constants.dbTypeLabels[dbType];
            // Constants.dbTypeLabels gives this dbType's option names in the order URL, client id,
            // secret, and each label receives the matching value.
            var options = new Dictionary<string, string> { { labels[0], "http://127.0.0.1:" + port + api[1] }, { labels[1], "district-client" }, { labels[2], secret } };
            return QueryExecuter.getQueryExecuter(options, dbType + " District", dbType, false, false);
        }

        [Theory]
        [InlineData("OneRoster", "Authenticaiton successful", "There was an error recieving the access token")]
        [InlineData("Learn", "Connection is working", "Error: Didn't recieve token. Check client Id, client secret, and URL")]
        [InlineData("eSchoolData", "Connection is working", "Error: Didn't recieve token. Check client Id, client secret, and URL")]
        public void TestConnection_LogsSuccessWithTheRightSecretAndTheFailureTextWithAWrongOne(string dbType, string success, string failure)
        {
            foreach (var secret in new[] { "s3cret", "wrong" })
            {
                // Each secret gets a new server and executer, so nothing from the first call
                // carries into the second.
                var executer = Executer(dbType, secret, out HttpServer server);
                using (server)
                {
                    var logged = new List<string>();
                    // Every log line goes to the list, so the assertion requires exactly one line,
                    // equal to the expected text character for character.
                    executer.log.forwardEvent = line => logged.Add(line);
                    executer.testConnection();
                    Assert.Equal(new[] { secret == "s3cret" ? success : failure }, logged);
                }
            }
        }

        [Theory]
        [InlineData("OneRoster", "There was an error recieving the access token")]
        [InlineData("Learn", "Error: Didn't recieve token. Check client Id, client secret, and URL")]
        public void TestConnection_LogsTheFailureTextWhenNothingAnswersTheTokenCall(string dbType, string failure)
        {
            // Nothing listens on port 1 of the loopback.
            var options = new Dictionary<string, string> { { Constants.dbTypeLabels[dbType][0], "http://127.0.0.1:1" + apis[dbType][1] } };
            // Only the URL option is set, so the failure comes from the refused connection rather
            // than from credentials.
            var executer = QueryExecuter.getQueryExecuter(options, dbType + " District", dbType, false, false);
            var logged = new List<string>();
            executer.log.forwardEvent = line => logged.Add(line);
            executer.testConnection();
            Assert.Equal(new[] { failure }, logged);
        }

        [Theory]
        [InlineData("OneRoster", "Student", "")]
        [InlineData("OneRoster", "Course", "")]
        [InlineData("OneRoster", "Section", "")]
        [InlineData("OneRoster", "Schedule", "")]
        [InlineData("Learn", "Staff", "")]
        [InlineData("Learn", "Courses", "")]
        [InlineData("Learn", "Assignments", "")]
        [InlineData("Learn", "Assignment Scores", "")]
        [InlineData("eSchoolData", "Organization", "/v1/schools")]
        [InlineData("eSchoolData", "Student", "/v1/students")]
        [InlineData("eSchoolData", "Parent", "")]
        [InlineData("eSchoolData", "Staff", "/v1/teachers")]
        [InlineData("eSchoolData", "Section", "/v1/sections")]
        [InlineData("eSchoolData", "Term", "/v1/markingPeriods")]
        [InlineData("eSchoolData", "Schedule", "/v1/sectionEnrollments")]
        [InlineData("eSchoolData", "Course", "/v1/courses")]
        [InlineData("eSchoolData", "Assignment", "")]
        [InlineData("eSchoolData", "AssignmentScores", "")]
        [InlineData("eSchoolData", "Assessments", "/v1/assessments")]
        [InlineData("eSchoolData", "Attendance", "")]
        [InlineData("eSchoolData", "Daily Attendance", "")]
        [InlineData("eSchoolData", "Grade", "/v1/markingPeriodMarks")]
        [InlineData("eSchoolData", "Groups", "/v1/students")]
        [InlineData("eSchoolData", "Bus Route", "/v1/transportation/StudentBus")]
        [InlineData("eSchoolData", "Organization-Reach", "/v1/schools")]
        [InlineData("eSchoolData", "Students-Reach", "/v1/students")]
        public void Export_WritesTheExpectedFlexRows(string dbType, string name, string value)
        {
            // Each case gets its own output file, with spaces in the export name turned into
            // underscores. Deleting it first keeps a leftover from an earlier run from passing.
            string output = Path.Combine(Path.GetTempPath(), "sis-" + dbType + "-" + name.Replace(' ', '_') + ".csv");
            File.Delete(output);
            var executer = Executer(dbType, "s3cret", out HttpServer server);
            // Dates are written in the current culture (and turned to UTC in the machine's time zone, UTC here).
            var culture = CultureInfo.CurrentCulture;
            // The culture is switched only after the executer is built and is restored right after
            // the export, so only the export runs in the invariant culture.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            // value goes to executeQueryAndCreateFile unchanged: some exports get a path under the
            // API, others an empty string.
            using (server)
                executer.executeQueryAndCreateFile(name, value, output);
            CultureInfo.CurrentCulture = culture;

            // Header first; rows fetched in parallel arrive in any order, so the rest is compared sorted.
            Func<string, string[]> rows = text =>
            {
                // Line endings are normalized and trailing newlines dropped, so files written with
                // either kind of line ending compare alike and no empty last line enters the sort.
                var lines = text.Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
                // Ordinal sorting keeps the order independent of the current culture.
                return lines.Take(1).Concat(lines.Skip(1).OrderBy(l => l, StringComparer.Ordinal)).ToArray();
            };
            Assert.Equal(rows(File.ReadAllText(Path.Combine(dataFolder, "expected", dbType, name + ".csv"))), rows(File.ReadAllText(output)));
            File.Delete(output);
        }

        [Theory]
        [InlineData("Learn", "{\"studentid\":\"astudent\",\"type\":\"Grades\"}",
            "[[[\"sectionid\",\"termName\",\"overallGrade\",\"percent\"]],[[\"ENG-101\",\"Fall 2024\",\"B\",85.0]]]")]
        [InlineData("Learn", "{\"studentid\":\"astudent\",\"sectionid\":\"ENG-101\",\"type\":\"Assignments\"}",
            "[[[\"assignmentid\",\"description\",\"type\",\"sectionid\",\"assignedDate\",\"dueDate\",\"possible\",\"studentid\",\"comments\",\"grade\",\"points\"]]," +
            "[[\"_100_1\",\"Essay 1\",\"Attempts\",\"_10_1\",\"\",\"2024-03-01\",\"20\",\"_2_1\",\"A-\",\"\",\"18.456\"]]]")]
        [InlineData("eSchoolData", "{\"studentid\":\"1001\",\"type\":\"Grades\"}",
            "[[[\"overallGrade\",\"percent\",\"sectionid\",\"termName\"]],[[\"A\",95.0,12,\"Quarter 1\"],[\"P\",null,14,\"Semester 2\"]]]")]
        [InlineData("eSchoolData", "{\"studentid\":\"1001\",\"sectionid\":\"12\",\"type\":\"Assignments\"}",
            "[[[\"assignmentid\",\"description\",\"type\",\"sectionid\",\"assignedDate\",\"dueDate\",\"possible\",\"points\",\"studentinternalID\",\"grade\",\"weight\"]]," +
            "[[\"1201\",\"Fractions worksheet\",\"Homework\",\"12\",\"2024-09-03T00:00:00\",\"2024-09-10T00:00:00\",\"10\",\"8.5\",\"5\",\"B\",\"0.25\"]," +
            "[\"1202\",\"Unit test\",\"Tests\",\"12\",\"2024-09-13T00:00:00\",\"2024-09-20T00:00:00\",\"50\",\"38\",\"5\",\"C\",\"0.75\"]," +
            "[\"1203\",\"Extra credit\",null,\"12\",\"2024-09-23T00:00:00\",\"2024-09-30T00:00:00\",\"5\",\"\",\"0\",null,null]]]")]
        [InlineData("eSchoolData", "{\"studentid\":\"1009\",\"type\":\"Grades\"}", "[[[\"overallGrade\",\"percent\",\"sectionid\",\"termName\"]],[]]")]
        public void LiveQuery_AnswersTheHeaderListThenTheRows(string dbType, string query, string expected)
        {
            // executeQuery(query, false) answers a header list followed by a list of rows,
            // serialized here as one JSON array. Numbers stay numbers and missing values become
            // null. A student with no grades, as in the last case, gives an empty second list.
            var executer = Executer(dbType, "s3cret", out HttpServer server);
            using (server)
                Assert.Equal(expected, JsonConvert.SerializeObject(executer.executeQuery(query, false).ToList()));
        }

        [Theory]
        [InlineData("OneRoster", "Student")]
        [InlineData("Learn", "Staff")]
        [InlineData("eSchoolData", "Organization")]
        public void Export_FailsWithTheServersAnswerWhenAPageFails(string dbType, string name)
        {
            // From an empty data folder the stand-in answers every collection 404 Not Found.
            string folder = Path.Combine(Path.GetTempPath(), "sis-failing-" + Guid.NewGuid().ToString("N"));
            // A folder named by a new GUID keeps runs apart and holds no data files, so every
            // collection fails.
            Directory.CreateDirectory(folder);
            var executer = Executer(dbType, "s3cret", out HttpServer server, folder);
            using (server)
                Assert.Contains("Status:NotFound", Assert.Throws<WebException>(() => executer.executeQueryAndCreateFile(name, "", Path.Combine(folder, "out.csv"))).Message);
            Directory.Delete(folder, true);
        }

        [Theory]
        [InlineData("OneRoster", "Student", "", 2500)]
        [InlineData("eSchoolData", "Organization", "/v1/schools", 1201)]
        public void Export_ReadsEveryPage(string dbType, string name, string value, int count)
        {
            // OneRoster is read 1000 at a time (offsets from x-total-count), eSchoolData schools 500 at a time (nextPage).
            string folder = Path.Combine(Path.GetTempPath(), "sis-paging-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Builds the ids 1 to count as strings, which is also the order expected after the
            // numeric sort below.
            var ids = Enumerable.Range(1, count).Select(n => n.ToString()).ToList();
            // 2500 students in pages of 1000 need offsets 0, 1000 and 2000, with 500 on the last
            // page. 1201 schools in pages of 500 come as 500, 500 and 201. In both cases the last
            // page is partial.
            if (dbType == "OneRoster")
            {
                // A single organization that every student refers to through org-1.
                File.WriteAllText(Path.Combine(folder, "orgs.json"), "{\"orgs\":[{\"sourcedId\":\"org-1\",\"identifier\":\"101\"}]}");
                File.WriteAllText(Path.Combine(folder, "students.json"), "{\"users\":[" + string.Join(",", ids.Select(id =>
                    "{\"sourcedId\":\"" + id + "\",\"status\":\"active\",\"userId\":\"" + id + "\",\"orgs\":[{\"sourcedId\":\"org-1\"}]}")) + "]}");
            }
            else
            {
                File.WriteAllText(Path.Combine(folder, "schools.json"), "{\"schools\":[" + string.Join(",", ids.Select(id =>
                    "{\"id\":" + id + ",\"name\":\"School " + id + "\",\"address\":{\"city\":{\"name\":\"Springfield\"},\"state\":{\"name\":\"IL\"}}}")) + "]}");
                // Besides the generated schools, the schools export gets the school-year file from
                // the shared data, copied unchanged.
                File.Copy(Path.Combine(dataFolder, "eschooldata", "schoolyears.json"), Path.Combine(folder, "schoolyears.json"));
            }
            string output = Path.Combine(folder, "out.csv");
            var executer = Executer(dbType, "s3cret", out HttpServer server, folder);
            using (server)
                executer.executeQueryAndCreateFile(name, value, output);

            // The id is the third column of a student row and the first of an organization row.
            var written = File.ReadAllLines(output).Skip(1).Where(l => l != "").Select(l => l.Split(',')[dbType == "OneRoster" ? 2 : 0]);
            // Sorting by int.Parse puts 10 after 9. A missing, repeated or extra id fails the
            // comparison.
            Assert.Equal(ids, written.OrderBy(int.Parse));
            Directory.Delete(folder, true);
        }
    }
}
