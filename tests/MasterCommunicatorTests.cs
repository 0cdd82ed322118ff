/*
 * Tests MasterCommunicator against a local master server that serves, and writes back to, a
 * per-test copy of a JSON state file. The constructor copies the state, finds a free loopback
 * port, starts the server on it and points the communicator's masterLocation there; Dispose stops
 * the server and deletes the copy. The tests read the state through reloadData, poll it with
 * checkIn after editing the file, write changes back with saveData and read one upload credential.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using DataLinkSharedClasses;
using Newtonsoft.Json.Linq;
using StandIns;
using Xunit;

namespace DataLink.Tests
{
    /// <summary>MasterCommunicator against the master stand-in, started on a free loopback port over a copy of
    /// tests/data/master/state.json.</summary>
    public class MasterCommunicatorTests : IDisposable
    {
        /// <summary>
        /// Each test gets its own copy because saveData and the checkIn test change the state the
        /// server reads.
        /// </summary>
        private readonly string statePath = Path.Combine(Path.GetTempPath(), "master-" + Guid.NewGuid().ToString("N") + ".json");
        private readonly HttpServer server;
        private readonly MasterCommunicator master;

        public MasterCommunicatorTests()
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, "data", "master", "state.json"), statePath);
            // Binding to port 0 lets the OS pick a free port, and the listener is then stopped so
            // the server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            server = MasterServer.Start(port, new[] { statePath });
            master = new MasterCommunicator("test-install", null, "1.0.0.0");
            master.masterLocation = "http://127.0.0.1:" + port + "/";
        }

        public void Dispose()
        {
            server.Dispose();
            File.Delete(statePath);
        }

        /// <summary>
        /// saveData expects all nine deletion lists by name, so each starts empty and a test adds
        /// only the IDs it deletes.
        /// </summary>
        private static Dictionary<string, List<int>> NoDeletions()
        {
            return new[] { "configIDs", "dataSourceIDs", "dataSetIDs", "uploadSettingIDs", "alarmEmailIDs", "dataSetCustomQueryListIDs", "customerQueryIDs", "dataSetFileIDs", "scheduleIDs" }
                .ToDictionary(name => name, name => new List<int>());
        }

        [Fact]
        public void ReloadData_TurnsTheMastersAnswerIntoTheTypedDataSet()
        {
            var data = master.reloadData();

            Assert.Equal("District SIS", data.DataSource.FindBydataSourceID(100).name);
            Assert.Equal(new[] { -1, 3 }, data.Software.Select(s => s.softwareID).OrderBy(id => id));
            Assert.Equal(2, data.DataSet.FindBydataSetID(120).queryClassID);
            // A data set whose group id is null comes back with queryClassID -1.
            Assert.Equal(-1, data.DataSet.FindBydataSetID(130).queryClassID); // its group id null
            Assert.Equal("Élèves de José Peña", data.DataSet.FindBydataSetID(130).name);
            Assert.Equal(10, data.DataSetQueryList.Single().queryID);
            Assert.Equal(new TimeSpan(2, 30, 0), data.Schedule.Single().timeToExecute);
            Assert.Equal("datalink", data.DataSourceOption.Single(o => o.name == "ODBC Name").value);
            Assert.Equal("s3://datalink-uploads/district", data.Credentials.Single(c => c.credentialID == 210).url);
        }

        [Fact]
        public void CheckIn_AnswersOkUntilTheStateChanges_ThenTheUpdatesWithRunNowOnce()
        {
            // The first check-in returns the whole state. The second, with nothing changed,
            // answers only the "OK" status, with null data and both flags false.
            master.checkIn(); // the first check-in of an install gets the state
            Assert.Equal(Tuple.Create<dataLinkDataSet, List<int>, string, bool, bool>(null, null, "OK", false, false), master.checkIn());

            var state = JObject.Parse(File.ReadAllText(statePath));
            // Marks the second data set of the first configuration (id 130) to run now, which the
            // server sees on the next check-in.
            state["dataSources"][0]["configs"][0]["dataSets"][1]["runNow"] = true;
            File.WriteAllText(statePath, state.ToString());

            var update = master.checkIn();
            Assert.NotNull(update.Item1.DataSet.FindBydataSetID(130));
            // Item2 lists the IDs to run now. The check-in after this one answers "OK" again, so
            // runNow is reported only once.
            Assert.Equal(new List<int> { 130 }, update.Item2);
            Assert.True(update.Item4 && update.Item5);
            Assert.Equal("OK", master.checkIn().Item3);
        }

        [Fact]
        public void SaveData_AppliesDeletionsAndGivesNewRowsIDs()
        {
            var data = master.reloadData();
            // Removing the row locally is not enough: its ID must also be listed under
            // uploadSettingIDs for the master to delete it.
            data.UploadSetting.Rows.Remove(data.UploadSetting.Single(u => u.uploadSettingID == 201));
            var newSet = data.DataSet.NewDataSetRow();
            // A new row goes up with ID 0 and comes back with the ID the master assigned, which is
            // higher than any existing ID here.
            newSet.dataSetID = 0;
            newSet.configurationID = 110;
            newSet.name = "Enseñantes";
            newSet.queryClassID = 2;
            data.DataSet.AddDataSetRow(newSet);
            var deletions = NoDeletions();
            deletions["uploadSettingIDs"].Add(201);

            var saved = master.saveData(data, deletions);

            Assert.Equal(new[] { 200 }, saved.UploadSetting.Select(u => u.uploadSettingID));
            var added = saved.DataSet.Single(s => s.name == "Enseñantes");
            Assert.True(added.dataSetID > 201);
            Assert.Equal(110, added.configurationID);
            // Reloading shows the new row was stored by the master, not only echoed back.
            Assert.NotNull(master.reloadData().DataSet.FindBydataSetID(added.dataSetID));
        }

        [Fact]
        public void GetUploadSettings_AnswersTheUploadConfigsCredential()
        {
            // The tuple holds the credential's URL, two key strings, a name, and the upload config
            // id 200 as an int, although the argument is passed as a string.
            Assert.Equal(Tuple.Create("s3://datalink-uploads/district", "AKIASTANDIN", "secret", "Vendor S3", 200), master.getUploadSettings("200"));
        }
    }
}
