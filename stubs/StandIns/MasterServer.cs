// Stands in for the DataLink master server (HKLM\SOFTWARE\LordeRix\MasterLocation, "checkin/"): it answers the
// requests DataLinkSharedClasses' MasterCommunicator makes (Reload, CheckIn, Save, credentials) from a JSON state
// file in the shape of MasterCommunicator's BARFJson classes. The file may be edited between check-ins.
// Start: mono StandIns.exe master <port> <state.json>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIns
{
    public class MasterServer
    {
        /// <summary>
        /// Writes the address MasterCommunicator reads the master from, so it needs write access to
        /// HKLM. The trailing slash matters because request paths such as "checkin/" are appended
        /// to it.
        /// </summary>
        public static HttpServer Start(int port, string[] args)
        {
            var server = new MasterServer(args[0]);
            var http = new HttpServer(port, server.Handle);
            using (var key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\LordeRix"))
                key.SetValue("MasterLocation", "http://127.0.0.1:" + port + "/");
            return http;
        }

        /// <summary>
        /// Null properties are left out of both the answers and the state file.
        /// </summary>
        private static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
        };

        private readonly string statePath;
        /// <summary>
        /// Held for each whole request, so reads and writes of the state file and of seen never
        /// interleave.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>Per install ID: the hash of the state file as it stood after that install's last check-in.</summary>
        private readonly Dictionary<string, string> seen = new Dictionary<string, string>();

        public MasterServer(string statePath)
        {
            this.statePath = statePath;
            if (!File.Exists(statePath))
                Write(new State());
        }

        public void Handle(HttpListenerContext ctx)
        {
            var request = JObject.Parse(HttpServer.Body(ctx.Request));
            var mode = (string)request["mode"];
            lock (gate)
            {
                // A body with no mode but a pldbID asks for one upload config's credentials. The
                // id is compared as text, so "200" matches 200 but "0200" does not.
                if (mode == null && request["pldbID"] != null)
                {
                    var id = (string)request["pldbID"];
                    var config = Read().uploadConfigs.FirstOrDefault(u => u.id.ToString() == id);
                    if (config == null)
                        HttpServer.Reply(ctx, 404, "No upload config " + id, "text/plain");
                    else
                        Answer(ctx, new { config.id, config.host, config.username, config.password, config.name });
                }
                else if (mode == "Reload")
                    Answer(ctx, Read());
                else if (mode == "CheckIn")
                    CheckIn(ctx, (string)request["installID"] ?? "");
                else if (mode == "Save")
                    Answer(ctx, Save(Read(), request["barf"]?.ToObject<State>(JsonSerializer.Create(settings)) ?? new State(), request["deleteItems"]));
                else
                    HttpServer.Reply(ctx, 400, "Unknown mode " + mode, "text/plain");
            }
        }

        private void CheckIn(HttpListenerContext ctx, string installID)
        {
            string last;
            // An install not yet in seen, as on its first check-in, always gets the full state. An
            // unchanged file gets a plain OK. Any byte change to the file counts as a change,
            // whitespace included. Requests without an installID all share the "" entry.
            if (seen.TryGetValue(installID, out last) && last == Hash())
            {
                HttpServer.Reply(ctx, 200, "OK", "text/plain");
                return;
            }
            var state = Read();
            // The reload flags are set only in the answer and are never written back.
            state.reloadGenerals = true;
            state.reloadSpecifics = true;
            Answer(ctx, state);

            // run-now flags and SIS Central requests are delivered once
            var runNow = state.dataSources.SelectMany(d => d.configs).SelectMany(c => c.dataSets).Where(s => s.runNow).ToList();
            if (runNow.Count > 0 || state.SISCentralRequests.Count > 0)
            {
                // Re-read rather than reusing state, so the forced reload flags do not reach the
                // file.
                var stored = Read();
                foreach (var set in stored.dataSources.SelectMany(d => d.configs).SelectMany(c => c.dataSets))
                    set.runNow = false;
                stored.SISCentralRequests.Clear();
                Write(stored);
            }
            // Hashed after the clearing write, so that write alone does not earn this install a
            // full answer on its next check-in.
            seen[installID] = Hash();
        }

        private State Save(State state, State posted, JToken deleteItems)
        {
            foreach (var dataSource in posted.dataSources)
            {
                // Only ids above zero can match, so a posted id of 0 or below always adds a row.
                var old = state.dataSources.FirstOrDefault(d => d.id > 0 && d.id == dataSource.id);
                if (old != null)
                {
                    dataSource.liveuserqueries = old.liveuserqueries; // not posted
                    var oldSets = old.configs.SelectMany(c => c.dataSets).ToList();
                    foreach (var set in dataSource.configs.SelectMany(c => c.dataSets))
                    {
                        var oldSet = oldSets.FirstOrDefault(s => s.id == set.id);
                        if (oldSet != null)
                        {
                            set.runNow |= oldSet.runNow; // a pending run-now stays until delivered
                            set.request_id = oldSet.request_id;
                        }
                    }
                    // The posted data source replaces the stored one whole, at the same position.
                    // Stored configs and data sets it does not carry are dropped.
                    state.dataSources[state.dataSources.IndexOf(old)] = dataSource;
                }
                else
                    state.dataSources.Add(dataSource);
            }
            foreach (var config in posted.uploadConfigs)
            {
                var old = state.uploadConfigs.FirstOrDefault(u => u.id > 0 && u.id == config.id);
                if (old != null)
                {
                    // host, username, password and fileNameFormat are not posted
                    old.name = config.name;
                    old.transferType = config.transferType;
                    old.credentialid = config.credentialid;
                }
                else
                    state.uploadConfigs.Add(config);
            }

            // rows with an id of 0 or below are new: they get ids above every one the state holds before the deletions
            Func<List<Row>> rows = () => state.uploadConfigs.Cast<Row>().Concat(state.dataSources.SelectMany(d => d.Rows())).ToList();
            // Example: if the stored ids go up to 201 and 201 is deleted, a new row still gets
            // 202, so this save never hands a deleted id out again.
            var next = rows().Select(r => r.id).DefaultIfEmpty(0).Max();

            // A list missing from deleteItems, or deleteItems missing altogether, deletes nothing.
            // Keys must match exactly.
            Func<string, List<int>> deleted = name => deleteItems?[name]?.ToObject<List<int>>() ?? new List<int>();
            state.dataSources.RemoveAll(d => deleted("dataSourceIDs").Contains(d.id));
            state.uploadConfigs.RemoveAll(u => deleted("uploadConfigids").Contains(u.id));
            // Deletion ids apply under every data source, not only the posted ones.
            foreach (var dataSource in state.dataSources)
            {
                dataSource.configs.RemoveAll(c => deleted("configIDs").Contains(c.id));
                foreach (var config in dataSource.configs)
                {
                    config.alarmEmails.RemoveAll(a => deleted("alarmEmailIDs").Contains(a.id));
                    config.dataSets.RemoveAll(s => deleted("dataSetIDs").Contains(s.id));
                    foreach (var set in config.dataSets)
                    {
                        set.userqueries.RemoveAll(q => deleted("userqueries").Contains(q.id));
                        set.queryCustomList.RemoveAll(q => deleted("queryCustomListID").Contains(q.id));
                        set.datasetfiles.RemoveAll(f => deleted("datasetfiles").Contains(f.id));
                        set.schedules.RemoveAll(s => deleted("scheduleIDs").Contains(s.id));
                    }
                }
            }

            // Example: with next at 201, a new upload config posted as -1 becomes 202, and every
            // config whose uploadConfigid is -1 follows it to 202.
            var newUploadConfigIDs = new Dictionary<int, int>();
            // Renumbered in rows() order: upload configs first, then each data source depth-first.
            foreach (var row in rows().Where(r => r.id <= 0))
            {
                // When several new upload configs post the same id, configs pointing at that id
                // follow the first of them.
                if (row is UploadConfig && !newUploadConfigIDs.ContainsKey(row.id))
                    newUploadConfigIDs[row.id] = next + 1;
                row.id = ++next;
            }
            foreach (var config in state.dataSources.SelectMany(d => d.configs))
                if (newUploadConfigIDs.ContainsKey(config.uploadConfigid))
                    config.uploadConfigid = newUploadConfigIDs[config.uploadConfigid];

            Write(state);
            return state;
        }

        private State Read()
        {
            // A file holding the JSON null gives a fresh State.
            return JsonConvert.DeserializeObject<State>(File.ReadAllText(statePath)) ?? new State(); // a null in the file stays null
        }

        private void Write(State state)
        {
            File.WriteAllText(statePath, JsonConvert.SerializeObject(state, Formatting.Indented, settings));
        }

        private string Hash()
        {
            // SHA-1 serves here only to tell file contents apart.
            using (var sha = SHA1.Create())
                return Convert.ToBase64String(sha.ComputeHash(File.ReadAllBytes(statePath)));
        }

        private static void Answer(HttpListenerContext ctx, object body)
        {
            HttpServer.Reply(ctx, 200, JsonConvert.SerializeObject(body, settings));
        }

        // The state, in the shape of MasterCommunicator's BARFJson classes. Absent lists are empty and absent
        // strings "" (the communicator copies them into DataSet rows and walks every list).
        public class Row { public int id { get; set; } }

        public class State
        {
            public List<QueryGroup> QueryGroups { get; set; } = new List<QueryGroup>();
            public List<Software> Software { get; set; } = new List<Software>();
            public List<StandardQuery> StandardQueries { get; set; } = new List<StandardQuery>();
            public List<DataSource> dataSources { get; set; } = new List<DataSource>();
            public List<UploadConfig> uploadConfigs { get; set; } = new List<UploadConfig>();
            public bool reloadGenerals { get; set; }
            public bool reloadSpecifics { get; set; }
            public string email { get; set; } = "";
            public List<LiveDataType> LiveDataType { get; set; } = new List<LiveDataType>();
            public List<LiveStandardQuery> LiveStandardQueries { get; set; } = new List<LiveStandardQuery>();
            public List<SisCentralRequest> SISCentralRequests { get; set; } = new List<SisCentralRequest>();
            public List<SISCentralRequestType> SISCentralRequestType { get; set; } = new List<SISCentralRequestType>();
            public List<SISCentralQuery> SISCentralQueries { get; set; } = new List<SISCentralQuery>();
        }

        public class QueryGroup : Row { public string name { get; set; } = ""; public string softwareList { get; set; } = ""; }
        public class Software : Row { public string dbType { get; set; } = ""; public string name { get; set; } = ""; }
        public class StandardQuery : Row
        {
            public string name { get; set; } = "";
            public string query { get; set; } = "";
            public int queryGroupid { get; set; }
            public int softwareid { get; set; }
        }
        public class LiveDataType : Row { public string name { get; set; } = ""; }
        public class LiveStandardQuery : Row
        {
            public int livedatatype { get; set; }
            public string name { get; set; } = "";
            public string query { get; set; } = "";
            public int softwareid { get; set; }
        }
        public class SisCentralRequest
        {
            public int dataSourceID { get; set; }
            public string keys { get; set; } = "";
            public string resultid { get; set; } = "";
            public int sisCentralRequestTypeID { get; set; }
            public string returnUrl { get; set; } = "";
        }
        public class SISCentralRequestType : Row { public string name { get; set; } = ""; }
        public class SISCentralQuery
        {
            public int softwareID { get; set; }
            public string name { get; set; } = "";
            public string query { get; set; } = "";
            public int sisCentralRequestTypeID { get; set; }
            public int sisCentralQueryID { get; set; }
        }

        public class UploadConfig : Row
        {
            public string transferType { get; set; } = "";
            public int credentialid { get; set; }
            public string host { get; set; } = "";
            public string username { get; set; } = "";
            public string password { get; set; } = "";
            public string name { get; set; } = "";
            public string fileNameFormat { get; set; } = "";
        }

        public class DataSource : Row
        {
            public List<Config> configs { get; set; } = new List<Config>();
            public List<DataSourceOption> dataSourceOptions { get; set; } = new List<DataSourceOption>();
            public List<Liveuserquery> liveuserqueries { get; set; } = new List<Liveuserquery>();
            public string name { get; set; } = "";
            public int softwareid { get; set; }
            public bool useWindowsAuth { get; set; }
            public bool useODBC { get; set; }
            public bool live { get; set; }
            public bool sisCentralEnabled { get; set; }

            /// <summary>
            /// Every Row under the data source, itself included. SIS Central requests and queries
            /// have no id and are left out, and top-level lists other than upload configs never
            /// count towards the next id.
            /// </summary>
            public IEnumerable<Row> Rows()
            {
                return new Row[] { this }.Concat(dataSourceOptions).Concat(liveuserqueries).Concat(configs.SelectMany(c =>
                    new Row[] { c }.Concat(c.alarmEmails).Concat(c.dataSets.SelectMany(s =>
                        new Row[] { s }.Concat(s.datasetfiles).Concat(s.queryCustomList).Concat(s.schedules).Concat(s.userqueries)))));
            }
        }
        public class DataSourceOption : Row { public string key { get; set; } = ""; public string value { get; set; } = ""; }
        public class Liveuserquery : Row
        {
            public int livedatatype { get; set; }
            public string name { get; set; } = "";
            public string query { get; set; } = "";
            public string varmap { get; set; } = "";
        }
        public class Config : Row
        {
            public List<AlarmEmail> alarmEmails { get; set; } = new List<AlarmEmail>();
            public List<Dataset> dataSets { get; set; } = new List<Dataset>();
            public string domain { get; set; } = "";
            public string name { get; set; } = "";
            public string password { get; set; } = "";
            public int uploadConfigid { get; set; }
            public string user { get; set; } = "";
        }
        public class AlarmEmail : Row { public string emailAddress { get; set; } = ""; }
        public class Dataset : Row
        {
            public List<DatasetFile> datasetfiles { get; set; } = new List<DatasetFile>();
            public string name { get; set; } = "";
            public List<DatasetCustomList> queryCustomList { get; set; } = new List<DatasetCustomList>();
            /// <summary>A query group id, or "" for the data set's own query list (null, as the master sends it, when
            /// the state file says null).</summary>
            public object queryGroupid { get; set; } = "";
            public List<Schedule> schedules { get; set; } = new List<Schedule>();
            public List<UserQuery> userqueries { get; set; } = new List<UserQuery>();
            public bool runNow { get; set; }
            public string request_id { get; set; } = "";
        }
        public class DatasetFile : Row { public string dataPath { get; set; } = ""; }
        public class DatasetCustomList : Row { public int stdQueryid { get; set; } }
        public class Schedule : Row
        {
            public string executionTime { get; set; } = "00:00";
            public bool monday { get; set; }
            public bool tuesday { get; set; }
            public bool wednesday { get; set; }
            public bool thursday { get; set; }
            public bool friday { get; set; }
            public bool saturday { get; set; }
            public bool sunday { get; set; }
        }
        public class UserQuery : Row { public string name { get; set; } = ""; public string query { get; set; } = ""; }
    }
}
