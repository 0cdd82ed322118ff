/*
 * Drives the service class end to end. Each test edits a JSON state, and Start writes it out for a
 * local master server. Start then launches the service assembly so that its Main passes the
 * service to a captured hook, calls OnStart and disables the timer. Tests call private members
 * such as checkIn, runDataSet and the timer handler through reflection, wait for running data sets
 * to finish, and check the exported files, the S3 folder, config.bin, the log and the live HTTP
 * endpoint. The constructor points the static save, config and log paths into a new folder and
 * starts the S3 server; Dispose stops everything and restores the paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.ServiceProcess;
using System.Threading;
using DataLinkSharedClasses;
using GalneVel;
using Newtonsoft.Json.Linq;
using StandIns;
using Xunit;
using Service = GalneVel.GalneVel;

namespace DataLink.Tests
{
    /// <summary>The service driven through its own OnStart/OnStop, check-in and timer handler against the master
    /// stand-in over a copy of tests/data/service/state.json, with its PostgreSQL data source through the
    /// datalink_test ODBC DSN; settings and exports go to a folder of the test's own.</summary>
    [Collection("DataLink folder")]
    public partial class ServiceTests : IDisposable
    {
        /// <summary>
        /// The endpoint the service answers live requests on: tests post JSON queries to it and
        /// expect a fixed text on a GET.
        /// </summary>
        private const string Live = "http://127.0.0.1:8888/apiv1/";
        /// <summary>
        /// The port is fixed because the S3 endpoint is set in an environment variable before the
        /// server starts.
        /// </summary>
        private const int S3Port = 9467;
        /// <summary>
        /// The service's timer is private and static, so it is reached by reflection for tests to
        /// disable and later dispose it.
        /// </summary>
        private static readonly FieldInfo checkTime = typeof(Service).GetField("checkTime", BindingFlags.Static | BindingFlags.NonPublic);
        /// <summary>
        /// Mono's ServiceBase.Run hands its services to this static delegate field when it is set.
        /// Start fills it with MonoServiceHook to capture the service instead of running it.
        /// </summary>
        private static readonly FieldInfo runService = typeof(ServiceBase).GetField("RunService", BindingFlags.Static | BindingFlags.NonPublic);
        /// <summary>
        /// Static because the hook is a static method, reachable only through a delegate.
        /// </summary>
        private static ServiceBase started;
        internal readonly string folder = Path.Combine(Path.GetTempPath(), "service-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The Constants paths are static and shared with other tests, so their values are saved
        /// here and restored in Dispose.
        /// </summary>
        private readonly string[] savedPaths = { Constants.baseSavePath, Constants.configFilePath, Constants.logFilePath };
        private readonly string statePath;
        internal readonly JObject state;
        private HttpServer master;
        private readonly HttpServer s3;
        private Service service;

        public ServiceTests()
        {
            Directory.CreateDirectory(folder);
            Constants.baseSavePath = folder;
            Constants.configFilePath = Path.Combine(folder, "config.bin");
            Constants.logFilePath = Path.Combine(folder, "log.txt");
            statePath = Path.Combine(folder, "state.json");
            state = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "service", "state.json")));
            // Set before the service creates any S3 client so its uploads reach the local server,
            // which keeps each bucket as a folder under folder/s3.
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", "http://127.0.0.1:" + S3Port); // the AWS SDK's own endpoint setting
            s3 = S3Server.Start(S3Port, new[] { Path.Combine(folder, "s3") });
        }

        public void Dispose()
        {
            // LiveRequest sets service to null after its own OnStop, so OnStop runs only once.
            if (service != null)
                Call("OnStop");
            runService.SetValue(null, null);
            ((System.Timers.Timer)checkTime.GetValue(null))?.Dispose();
            master?.Dispose();
            s3.Dispose();
            Constants.baseSavePath = savedPaths[0];
            Constants.configFilePath = savedPaths[1];
            Constants.logFilePath = savedPaths[2];
            // A check-in thread the timer handler started may still be writing config.bin.
            for (int tries = 1; ; tries++)
                try { Directory.Delete(folder, true); break; }
                catch (IOException) when (tries < 20) { Thread.Sleep(250); }
        }

        /// <summary>
        /// A recursive JSONPath search finds the data set with this id in whichever configuration
        /// holds it. The returned token is live, so edits to it change state.
        /// </summary>
        private JToken DataSet(int id) => state.SelectToken("$..dataSets[?(@.id == " + id + ")]");

        /// <summary>
        /// Gives data set N one schedule with id N+2 at the given time's hour and minute. Each
        /// weekday flag is (day is today) == today: with today true only today is set, and with
        /// today false every day except today is set.
        /// </summary>
        private void Schedule(int dataSetID, DateTime time, bool today = true)
        {
            var schedule = new JObject { ["id"] = dataSetID + 2, ["executionTime"] = time.ToString("HH:mm") };
            foreach (DayOfWeek day in Enum.GetValues(typeof(DayOfWeek)))
                schedule[day.ToString().ToLower()] = (day == DateTime.Today.DayOfWeek) == today;
            DataSet(dataSetID)["schedules"] = new JArray(schedule);
        }

        private static void MonoServiceHook(ServiceBase[] services)
        {
            started = services[0];
        }

        // The master stand-in points MasterLocation at itself; then the service starts as mono-service starts it:
        // GalneVel.exe's Main hands its service through ServiceBase.Run to Mono's RunService hook, then OnStart.
        internal void Start()
        {
            // The master server starts only on a test's first Start, from the state as edited so
            // far. Later Starts reuse the field even after the server is disposed, so
            // MasterUnreachable restarts the service against a port nothing answers on.
            if (master == null)
            {
                File.WriteAllText(statePath, state.ToString());
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                master = MasterServer.Start(port, new[] { statePath });
            }
            // The wait covers a few seconds on both sides of :30, so the first tick cannot land
            // before Start disables the timer.
            while (DateTime.Now.Second >= 27 && DateTime.Now.Second <= 31)
                Thread.Sleep(200); // the service's timer first fires at :30; the tests call its handler themselves
            runService.SetValue(null, Delegate.CreateDelegate(runService.FieldType, typeof(ServiceTests).GetMethod("MonoServiceHook", BindingFlags.Static | BindingFlags.NonPublic)));
            // Runs the service assembly's Main, whose ServiceBase.Run call goes to the hook and
            // sets started.
            AppDomain.CurrentDomain.ExecuteAssembly(typeof(Service).Assembly.Location);
            service = (Service)started;
            // OnStart receives the service arguments; an empty array is passed.
            Call("OnStart", new object[] { new string[0] });
            ((System.Timers.Timer)checkTime.GetValue(null)).Enabled = false;
        }

        internal object Call(string method, params object[] args)
        {
            // Invoke wraps any thrown exception in a TargetInvocationException, which is why the
            // check-in thread below reads InnerException.
            return typeof(Service).GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(service, args);
        }

        private dataLinkDataSet Data()
        {
            return (dataLinkDataSet)typeof(Service).GetField("allDataLinkData", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(service);
        }

        private void WaitForRuns()
        {
            // ToList copies the list now, so only the runs started so far are waited on. Each must
            // report finished within 30 seconds or the test fails.
            var runs = ((List<RunningDataSet>)typeof(Service).GetField("runningDataSets", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(service)).ToList();
            Assert.True(SpinWait.SpinUntil(() => runs.All(r => r.isFinished), 30000));
        }

        private void RunDataSets(params int[] dataSetIDs)
        {
            foreach (var id in dataSetIDs)
                Call("runDataSet", Data().DataSet.FindBydataSetID(id));
            WaitForRuns();
        }

        private string[] Files(string configuration, string dataSet)
        {
            var path = Path.Combine(folder, configuration, dataSet);
            // Returns the file names sorted, or an empty array when the data set's folder was
            // never created.
            return Directory.Exists(path) ? Directory.GetFiles(path).Select(Path.GetFileName).OrderBy(n => n).ToArray() : new string[0];
        }

        private static void AwayFromTheMinutesEnd()
        {
            // Schedules match on the minute, so this waits for a second under 45 to leave time for
            // Start and the run before the minute changes.
            while (DateTime.Now.Second >= 45)
                Thread.Sleep(500);
        }

        [Fact]
        public void StartAndCheckIn_ApplyTheMastersUpdateAndKeepItInConfigBin()
        {
            Start();
            // "Picked" is data set 130's name in the state written at Start.
            Assert.Equal("Picked", Data().DataSet.FindBydataSetID(130).name);

            DataSet(130)["name"] = "Picked again";
            File.WriteAllText(statePath, state.ToString());
            // The check-in reads the edited state file from the master.
            Call("checkIn");

            Assert.Equal("Picked again", Data().DataSet.FindBydataSetID(130).name);
            // config.bin holds the data set serialized with BinaryFormatter, so the update must
            // also have been written there.
            using (var file = File.OpenRead(Constants.configFilePath))
                Assert.Equal("Picked again", ((dataLinkDataSet)new BinaryFormatter().Deserialize(file)).DataSet.FindBydataSetID(130).name);
        }

        [Fact]
        public void ScheduledRun_WritesTheExportsAndTheDataSetsFiles()
        {
            AwayFromTheMinutesEnd();
            Schedule(120, DateTime.Now);
            Directory.CreateDirectory(Path.Combine(folder, "shared"));
            File.WriteAllText(Path.Combine(folder, "shared", "extra.txt"), "extra");
            // The data set's file entry points at the shared folder, and its extra.txt is expected
            // to be copied beside the exports.
            DataSet(120)["datasetfiles"] = new JArray(new JObject { ["id"] = 123, ["dataPath"] = Path.Combine(folder, "shared") });
            Start();

            // The handler takes a sender and event args, both passed as null here.
            Call("checkTime_Elapsed", null, null); // its check-in applies the master's first answer while the data set runs
            WaitForRuns();

            Assert.Equal(new[] { "courses.csv", "extra.txt", "students.csv" }, Files("Nightly", "Rostering"));
            Assert.Equal("id,first_name,last_name\r\n1,Ada,Lovelace\r\n2,Alan,Turing\r\n3,Grace,Hopper\r\n",
                File.ReadAllText(Path.Combine(folder, "Nightly", "Rostering", "students.csv")));
            // Delivered per the upload setting s3://us-east-1/datalink-uploads/district
            var bucketFolder = Path.Combine(folder, "s3", "datalink-uploads", "district");
            foreach (var name in Files("Nightly", "Rostering"))
                Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "Nightly", "Rostering", name)), File.ReadAllBytes(Path.Combine(bucketFolder, name)));
            // Two exports plus extra.txt, each one compared byte for byte above.
            Assert.Equal(3, Directory.GetFiles(bucketFolder).Length);
            // The live query is sent only after the log shows the updates were applied.
            Assert.True(SpinWait.SpinUntil(() => File.ReadAllText(Constants.logFilePath).Contains("Finished applying updates."), 30000));
            using (var client = new WebClient())
                Assert.Equal("[{\"id\":\"1\",\"first_name\":\"Ada\",\"last_name\":\"Lovelace\"}]",
                    client.UploadString(Live, "{\"dataSourceID\":100,\"liveDataType\":2,\"varmap\":{\"name\":\"Lovelace\"}}"));
        }

        [Fact]
        public void RunNow_RunsTheMarkedDataSetAtCheckIn()
        {
            DataSet(130)["runNow"] = true;
            Start();

            Call("checkIn");
            WaitForRuns();

            Assert.Equal(new[] { "teachers.csv" }, Files("Nightly", "Picked"));
        }

        [Fact]
        public void CheckInWaitingForALongRun_WhileTheTimerStartsMoreRuns()
        {
            // pg_sleep(2) keeps 130's run going for two seconds, long enough for the check-in to
            // log that it is delaying the update.
            DataSet(130)["userqueries"] = new JArray(new JObject { ["id"] = 133, ["name"] = "slow", ["query"] = "SELECT pg_sleep(2)" });
            Start();
            Call("runDataSet", Data().DataSet.FindBydataSetID(130));
            Exception failure = null;
            // The failure goes into a variable because an exception on this thread would not fail
            // the test.
            var checkIn = new Thread(() => { try { Call("checkIn"); } catch (Exception e) { failure = e.InnerException; } });
            checkIn.Start(); // the master's first answer waits for the run
            Assert.True(SpinWait.SpinUntil(() => File.ReadAllText(Constants.logFilePath).Contains("Delaying update"), 10000));

            // While checkIn waits, twenty more runs of data set 320 join the running list.
            for (int i = 0; i < 20; i++)
                Call("runDataSet", Data().DataSet.FindBydataSetID(320)); // as the timer starts the data sets due meanwhile
            checkIn.Join();

            // The waiting check-in threw nothing, and its update still went through.
            Assert.Null(failure);
            Assert.Contains("Finished applying updates.", File.ReadAllText(Constants.logFilePath));
        }

        [Fact]
        public void LiveRequest_AnswersTheLiveQuerysRowsAsJson_GetItsFixedText_UntilOnStop()
        {
            Start();

            using (var client = new WebClient())
            {
                Assert.Equal("[{\"id\":\"2\",\"first_name\":\"Alan\",\"last_name\":\"Turing\"}]",
                    client.UploadString(Live, "{\"dataSourceID\":100,\"liveDataType\":2,\"varmap\":{\"name\":\"Turing\"}}"));
                // an unquoted placeholder's value is a parameter, not SQL
                Assert.Equal("[{\"id\":\"3\",\"first_name\":\"Grace\"}]",
                    client.UploadString(Live, "{\"dataSourceID\":100,\"liveDataType\":1,\"varmap\":{\"id\":\"3\"}}"));
                // The whole string is bound as the id value, so the extra condition matches no row
                // and the row with id 1 is not returned.
                Assert.DoesNotContain("Ada", client.UploadString(Live, "{\"dataSourceID\":100,\"liveDataType\":1,\"varmap\":{\"id\":\"3 OR id = 1\"}}"));
                // A plain GET gets a fixed text rather than a query result.
                Assert.Equal("Yes, I saw what you did there", client.DownloadString(Live));
                // a web API's rows may hold nulls (eSchoolData's percent of a pass/fail grade): answered as ""
                Assert.Equal(new Dictionary<string, string> { { "grade", "P" }, { "percent", "" } },
                    ((List<object>)Call("resultsToObjects", new List<object> { new object[] { "grade", "percent" }, new object[] { "P", null } }))[0]);

                // After OnStop the endpoint stops answering. service is cleared so Dispose does
                // not stop the service a second time.
                Call("OnStop");
                service = null;
                Assert.Throws<WebException>(() => client.DownloadString(Live));
            }
        }

        [Fact]
        public void MasterUnreachable_StartsFromConfigBin()
        {
            // The first check-in writes config.bin from the master's state.
            Start();
            Call("checkIn");
            Call("OnStop");
            master.Dispose(); // MasterLocation still names its port

            // Start does not start a new master because the field is still set, so the service's
            // check-in cannot reach it and the service loads config.bin instead.
            Start();

            Assert.Equal("Picked", Data().DataSet.FindBydataSetID(130).name);
        }

        [Fact]
        public void QuerySelection_FollowsTheDataSetsQueryClass()
        {
            Start();

            // Runs four data sets, one for each kind of query selection checked below.
            RunDataSets(120, 130, 140, 320);

            Assert.Equal(new[] { "courses.csv", "students.csv" }, Files("Nightly", "Rostering")); // its class, and its own query
            Assert.Equal(new[] { "teachers.csv" }, Files("Nightly", "Picked")); // class -1: the queries picked for it
            Assert.Equal(new[] { "students.csv", "teachers.csv" }, Files("Nightly", "Everything")); // all of its software's
            Assert.Empty(Files("Files", "Handouts")); // files only (software -1): not even its own query
        }

        [Fact]
        public void FileNames_FollowTheUploadSettingsFormat()
        {
            Start();

            // Data set 160 belongs to a configuration whose upload setting puts the configuration
            // and data set names before the file name.
            RunDataSets(130, 160);

            Assert.Equal(new[] { "teachers.csv" }, Files("Nightly", "Picked"));
            Assert.Equal(new[] { "Delimited.Export.teachers.csv" }, Files("Delimited", "Export"));
        }

        [Fact]
        public void Schedule_RunsADataSetOnlyAtItsMinuteOnItsDays()
        {
            AwayFromTheMinutesEnd();
            var now = DateTime.Now;
            Schedule(120, now);
            Schedule(130, now.AddMinutes(3)); // within the five-minute window, not yet due
            // One minute past the schedule, so that minute is already missed and the data set does
            // not run.
            Schedule(140, now.AddMinutes(-1));
            // Due now, but scheduled on every day except today.
            Schedule(160, now, today: false);
            Start();
            // The check-in loads the edited schedules before the handler checks them.
            Call("checkIn");

            Call("checkTime_Elapsed", null, null);
            WaitForRuns();

            // Only data set 120 ran: 130 and 140 leave no folder under Nightly, and 160's
            // Delimited folder is never made.
            Assert.Equal(new[] { "Rostering" }, Directory.GetDirectories(Path.Combine(folder, "Nightly")).Select(Path.GetFileName));
            Assert.False(Directory.Exists(Path.Combine(folder, "Delimited")));
        }
    }
}
