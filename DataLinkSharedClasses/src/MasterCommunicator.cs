/*
 * Exchanges this installation's settings with a master server by posting JSON over HTTP. It
 * converts between the server's nested JSON shape (BARFJson and the DTOs nested in this class) and
 * the flat tables of a typed dataLinkDataSet. checkIn, reloadData and saveData each set a mode on
 * one shared CheckInJSON request, serialize it and post it through uploadJson, then rebuild a
 * fresh dataset from the reply with convertBarfToData. saveData first walks the local tables with
 * the ...ToJSON helpers, which read the allDataLinkSettings field, so that field must hold the
 * data to send before they run. The request object is reused, so mode, ipAddress, barf and
 * deleteItems keep their last values across calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Net;
using System.IO;

using Microsoft.Win32;
using System.Security;

namespace DataLinkSharedClasses
{
    /// <summary>
    /// Handles the local settings exchange with the master server
    /// </summary>
    public class MasterCommunicator
    {
        /// <summary>
        /// The IP address of the machine the software is running on
        /// </summary>
        public string ipAddress { get; set; }
        /// <summary>
        /// Installation identifier copied into every check-in request and credentials request.
        /// </summary>
        private string installID;
        /// <summary>
        /// Software version string sent with each check-in request.
        /// </summary>
        private string version;
        /// <summary>
        /// One serializer used both to build request bodies and to parse replies into the nested
        /// DTO classes.
        /// </summary>
        private JavaScriptSerializer jss;
        /// <summary>
        /// The dataset the JSON-building helpers read from. It is set by saveData and
        /// createDataSources, and reloadData returns it when a reply cannot be parsed.
        /// </summary>
        private dataLinkDataSet allDataLinkSettings;
        /// <summary>
        /// Copied into the web client on every uploadJson call. It is an int that stays 0 until a
        /// caller sets it; reloadData overrides it for a single call.
        /// </summary>
        public int timeout { get; set; }

        /// <summary>
        /// Shared HTTP client whose headers, cache policy and proxy are set once in the constructor
        /// and reused for every post.
        /// </summary>
        private PLWebClient client;
        /// <summary>
        /// Base URL of the master server. It is read from the registry in the constructor and can
        /// be overwritten by callers.
        /// </summary>
        public string masterLocation { get; set; }
        /// <summary>
        /// Default endpoint for uploadJson, formed as the base URL followed by the constant path.
        /// If masterLocation is null, the concatenation yields just the constant.
        /// </summary>
        public string masterCheckinLocation { get
            {
                return masterLocation + Constants.masterCheckInLocation;
            }
        }
        /// <summary>
        /// Single request object mutated by each public call. Fields set by an earlier call, such
        /// as barf and deleteItems from saveData, are serialized again by later calls.
        /// </summary>
        private CheckInJSON checkInJson;
        /// <summary>
        /// Logger used to record connection and parse failures, which are otherwise swallowed.
        /// </summary>
        public DataLinkLogger log;

        /// <summary>
        /// Sets up JSON headers and no-cache policy on the client so replies always come from the
        /// server, fills the constant parts of the check-in request, and loads the master URL from
        /// the registry when the key exists.
        /// </summary>
        public MasterCommunicator(string id, dataLinkDataSet dls, string ver, WebProxy proxy = null)
        {
            //Initialize variables
            installID = id;
            version = ver;
            jss = new JavaScriptSerializer();
            allDataLinkSettings = dls;
            client = new PLWebClient(5);
            client.Headers.Add("Content-Type", "application/json");
            client.Headers.Add("Cache-Control", "no-cache");
            client.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            client.Proxy = proxy;
            checkInJson = new CheckInJSON();
            checkInJson.installID = installID;
            checkInJson.version = version;
            log = new DataLinkLogger();

            // The key is opened under HKLM; if it is absent, masterLocation keeps whatever value
            // it already had, null by default.
            var rkApp = Registry.LocalMachine.OpenSubKey("SOFTWARE\\LordeRix");
            if (rkApp != null)
            {
                masterLocation = rkApp.GetValue("MasterLocation").ToString();
            }

        }
        /// <summary>
        /// Asks the master for the full settings set using the given timeout for this one call. The
        /// previous timeout is restored right after the upload, before parsing.
        /// </summary>
        public dataLinkDataSet reloadData(int timeout = 30)
        {
            checkInJson.mode = "Reload";
            var origTimeout = this.timeout;
            this.timeout = timeout;
            string json = jss.Serialize(checkInJson);
            string output = uploadJson(json);
            // Restoring before the try block means the temporary timeout cannot leak into later
            // calls even when parsing fails.
            this.timeout = origTimeout;
            try
            {
                // A failed upload returns an empty string. Whether the serializer throws on it or
                // yields null, which makes convertBarfToData throw, control reaches the catch
                // below.
                BARFJson JSONresponse = (BARFJson)jss.Deserialize(output, typeof(BARFJson));
                return convertBarfToData(JSONresponse).Item1;
            }
            catch (Exception ex)
            {
                this.log.writeLog("Error:" + ex.Message,false);
                // On any failure the caller gets the previously held settings back rather than
                // null, unlike saveData.
                return allDataLinkSettings;
            }
        }

        /// <summary>
        /// Requests the upload credentials for one PLDBID from the master. The result is host,
        /// username, password, name and id in that order, or null when the reply cannot be parsed;
        /// in that case the raw reply is logged.
        /// </summary>
        public Tuple<string, string, string, string, int> getUploadSettings(string PLDBID)
        {
            CredentialsRequest req = new CredentialsRequest();
            req.installID = this.installID;
            req.pldbID = PLDBID;
            // The endpoint is passed explicitly, but it is the same one uploadJson would use by
            // default.
            string output = uploadJson(jss.Serialize(req), this.masterCheckinLocation);
            try
            {
                var response = (Credential)jss.Deserialize(output, typeof(Credential));
                return new Tuple<string, string, string, string, int>(response.host, response.username, response.password, response.name, response.id);
            }
            catch {
                this.log.writeLog("Error getting credentials:" + output, false);
                return null;
            }
        }

        /// <summary>
        /// Builds a brand-new dataLinkDataSet from a server reply rather than merging into the
        /// current one. It also returns the ids of datasets flagged runNow, the status "OK", and
        /// the server's two reload flags. Software, StandardQueries, QueryGroups, dataSources,
        /// uploadConfigs and each nested child list are read without null checks, so a reply
        /// missing any of them throws; every caller catches this. The Live and SISCentral lists are
        /// optional and skipped when null.
        /// </summary>
        private Tuple<dataLinkDataSet, List<int>, String,bool, bool> convertBarfToData(BARFJson JSONresponse)
        {
            dataLinkDataSet newData = new dataLinkDataSet();
            List<int> runNowList = new List<int>();
            // Collects the software ids as they are read.
            HashSet<int> softwares = new HashSet<int>();
            if (JSONresponse.Software.Count > 0)
            {

                // A synthetic software row with id -1 is added first whenever the server sends any
                // software. dataSourceRowToJSON maps -1 back to 0 when sending.
                var softwareRow = newData.Software.NewSoftwareRow();
                softwareRow.softwareID = -1;
                softwareRow.name = "File Upload Only";
                softwareRow.dbType = "None";
                newData.Software.AddSoftwareRow(softwareRow);

                foreach (Software software in JSONresponse.Software)
                {
                    softwares.Add(software.id);
                    softwareRow = newData.Software.NewSoftwareRow();
                    softwareRow.softwareID = software.id;
                    softwareRow.name = software.name;
                    softwareRow.dbType = software.dbType;
                    newData.Software.AddSoftwareRow(softwareRow);
                }
            }

            if (JSONresponse.LiveStandardQueries != null)
            {
                foreach (var query in JSONresponse.LiveStandardQueries)
                {
                    var newStd = newData.LiveStandardQueries.NewLiveStandardQueriesRow();
                    newStd.softwareID = query.softwareid;
                    newStd.name = query.name;
                    newStd.liveStandardQueryID = query.id;
                    newStd.query = query.query;
                    newStd.liveDataTypeID = query.livedatatype;
                    newData.LiveStandardQueries.AddLiveStandardQueriesRow(newStd);
                }

            }
            if (JSONresponse.SISCentralRequests != null)
            {
                foreach (var request in JSONresponse.SISCentralRequests)
                {
                    var newReq = newData.SISCentralRequest.NewSISCentralRequestRow();
                    newReq.dataSourceID = request.dataSourceID;
                    newReq.sisCentralRequestTypeID = request.sisCentralRequestTypeID;
                    newReq.keys = request.keys;
                    newReq.resultID = request.resultid;
                    newReq.returnUrl = request.returnUrl;
                    newData.SISCentralRequest.AddSISCentralRequestRow(newReq);
                }
            }
            if (JSONresponse.SISCentralRequestType != null)
            {
                foreach (var request in JSONresponse.SISCentralRequestType)
                {
                    var newReq = newData.SISCentralRequestType.NewSISCentralRequestTypeRow();
                    newReq.name = request.name;
                    newReq.sisCentralRequestTypeID = request.id;
                    newData.SISCentralRequestType.AddSISCentralRequestTypeRow(newReq);
                }
            }
            if (JSONresponse.SISCentralQueries != null)
            {
                foreach (var query in JSONresponse.SISCentralQueries)
                {
                    var newReq = newData.SISCentralQuery.NewSISCentralQueryRow();
                    newReq.name = query.name;
                    newReq.sisCentralQueryID = query.sisCentralQueryID;
                    newReq.sisCentralRequestTypeID = query.sisCentralRequestTypeID;
                    newReq.softwareID = query.softwareID;
                    newReq.query = query.query;
                    newData.SISCentralQuery.AddSISCentralQueryRow(newReq);
                }
            }

            foreach (StandardQuery query in JSONresponse.StandardQueries)
            {
                var newQuery = newData.Query.NewQueryRow();
                newQuery.softwareID = query.softwareid;
                newQuery.queryID = query.id;
                newQuery.name = query.name;
                newQuery.value = query.query;
                newQuery.queryClassID = query.queryGroupid;
                newData.Query.AddQueryRow(newQuery);
            }

            // When any groups arrive, a "Custom" query class with the constant id is added first.
            // Datasets without a query group point to it, and dataSetToJSON checks for it when
            // sending.
            if (JSONresponse.QueryGroups.Count > 0)
            {
                var queryRow = newData.QueryClass.NewQueryClassRow();
                queryRow.queryClassID = Constants.customQueryClassID;
                queryRow.name = "Custom";
                newData.QueryClass.AddQueryClassRow(queryRow);

                foreach (QueryGroup query in JSONresponse.QueryGroups)
                {
                    queryRow = newData.QueryClass.NewQueryClassRow();
                    queryRow.queryClassID = query.id;
                    queryRow.name = query.name;
                    newData.QueryClass.AddQueryClassRow(queryRow);
                }
            }

            // Walks the nested data source tree and flattens each level into its own table. Child
            // rows get their parent's id copied in as the foreign key, since the JSON carries the
            // relation only by nesting.
            foreach (DataSource dataSource in JSONresponse.dataSources)
            {
                var dsRow = newData.DataSource.NewDataSourceRow();
                
                dsRow.dataSourceID = dataSource.id;
                dsRow.name = dataSource.name;
                dsRow.softwareID = dataSource.softwareid;
                dsRow.useWindowsAuthentication = dataSource.useWindowsAuth;
                dsRow.useODBC = dataSource.useODBC;
                dsRow.liveEnabled = dataSource.live;
                dsRow.sisCentralEnabled = dataSource.sisCentralEnabled;
                newData.DataSource.AddDataSourceRow(dsRow);

                foreach (Config configuration in dataSource.configs)
                {
                    var configRow = newData.Configuration.NewConfigurationRow();
                    configRow.configurationID = configuration.id;
                    configRow.dataSourceID = dataSource.id;
                    configRow.name = configuration.name;
                    configRow.runAsDomain = configuration.domain;
                    configRow.runAsUser = configuration.user;
                    configRow.runAsPass = configuration.password;
                    configRow.uploadSettingID = configuration.uploadConfigid;
                    newData.Configuration.AddConfigurationRow(configRow);

                    foreach (Dataset dataSet in configuration.dataSets)
                    {
                        var dataRow = newData.DataSet.NewDataSetRow();
                        dataRow.configurationID = configuration.id;
                        dataRow.dataSetID = dataSource.id;
                        dataRow.name = dataSet.name;
                        dataRow.dataSetID = dataSet.id;
                        // Ids are gathered so the caller can run these datasets straight away; the
                        // flag itself is not stored in the table.
                        if (dataSet.runNow)
                            runNowList.Add(dataSet.id);
                        // queryGroupid is an object because the server may send null.
                        // Convert.ToString(null) gives an empty string, so a null group maps to
                        // the custom class; any other value is unboxed as int. For example, 12
                        // gives class 12, and null gives Constants.customQueryClassID.
                        if (Convert.ToString(dataSet.queryGroupid) != "")
                            dataRow.queryClassID = (int)dataSet.queryGroupid;
                        else
                            dataRow.queryClassID = Constants.customQueryClassID;
                        newData.DataSet.AddDataSetRow(dataRow);

                        foreach (UserQuery customerQuery in dataSet.userqueries)
                        {
                            var customerQueryRow = newData.CustomerQuery.NewCustomerQueryRow();
                            customerQueryRow.customerQueryID = customerQuery.id;
                            customerQueryRow.dataSetID = dataSet.id;
                            customerQueryRow.name = customerQuery.name;
                            customerQueryRow.value = customerQuery.query;
                            newData.CustomerQuery.AddCustomerQueryRow(customerQueryRow);
                        }

                        foreach (Schedule schedule in dataSet.schedules)
                        {
                            var scheduleRow = newData.Schedule.NewScheduleRow();
                            scheduleRow.scheduleID = schedule.id;
                            scheduleRow.dataSetID = dataSet.id;
                            scheduleRow.monday = schedule.monday;
                            scheduleRow.tuesday = schedule.tuesday;
                            scheduleRow.wednesday = schedule.wednesday;
                            scheduleRow.thursday = schedule.thursday;
                            scheduleRow.friday = schedule.friday;
                            scheduleRow.saturday = schedule.saturday;
                            scheduleRow.sunday = schedule.sunday;
                            // executionTime is expected as "H:M" or "H:M:S". Only hours and
                            // minutes are used, so "07:30:00" becomes a TimeSpan of 7 h 30 min
                            // with seconds dropped. A value without a colon throws on sTime[1].
                            string[] sTime = schedule.executionTime.Split(':');
                            scheduleRow.timeToExecute = new TimeSpan(Convert.ToInt32(sTime[0]), Convert.ToInt32(sTime[1]), 0);
                            newData.Schedule.AddScheduleRow(scheduleRow);
                        }

                        foreach (DatasetFile file in dataSet.datasetfiles)
                        {
                            var fileRow = newData.File.NewFileRow();
                            fileRow.fileID = file.id;
                            fileRow.dataSetID = dataSet.id;
                            fileRow.dataPath = file.dataPath;
                            newData.File.AddFileRow(fileRow);

                        }
                        foreach (DatasetCustomList query in dataSet.queryCustomList)
                        {
                            var customListRow = newData.DataSetQueryList.NewDataSetQueryListRow();
                            customListRow.dataSetQueryListID = query.id;
                            customListRow.queryID = query.stdQueryid;
                            customListRow.dataSetID = dataSet.id;
                            newData.DataSetQueryList.AddDataSetQueryListRow(customListRow);
                        }
                    }

                    foreach (AlarmEmail alarmEmail in configuration.alarmEmails)
                    {
                        var alarmRow = newData.AlarmEmail.NewAlarmEmailRow();
                        alarmRow.alarmEmailID = alarmEmail.id;
                        alarmRow.configurationID = configuration.id;
                        alarmRow.emailAddress = alarmEmail.emailAddress;
                        newData.AlarmEmail.AddAlarmEmailRow(alarmRow);
                    }
                }

                foreach (DataSourceOption dataSourceOption in dataSource.dataSourceOptions)
                {
                    var dataSourceOptionRow = newData.DataSourceOption.NewDataSourceOptionRow();
                    dataSourceOptionRow.dataSourceOptionID = dataSourceOption.id;
                    dataSourceOptionRow.name = dataSourceOption.key;
                    dataSourceOptionRow.value = dataSourceOption.value;
                    dataSourceOptionRow.dataSourceID = dataSource.id;
                    newData.DataSourceOption.AddDataSourceOptionRow(dataSourceOptionRow);
                }
                foreach (var query in dataSource.liveuserqueries)
                {
                    var dataRow = newData.LiveUserQueries.NewLiveUserQueriesRow();
                    dataRow.liveUserQueryID = query.id;
                    dataRow.name = query.name;
                    dataRow.query = query.query;
                    dataRow.liveDataTypeID = query.livedatatype;
                    dataRow.dataSourceID = dataSource.id;

                    newData.LiveUserQueries.AddLiveUserQueriesRow(dataRow);
                }
            }

            // Each upload config becomes an UploadSetting row plus a Credentials row keyed by its
            // credentialid. Host, username and password live only in the credential row.
            foreach (UploadConfig uploadConfig in JSONresponse.uploadConfigs)
            {
                var configRow = newData.UploadSetting.NewUploadSettingRow();
                configRow.uploadSettingID = uploadConfig.id;
                configRow.transferType = uploadConfig.transferType;
                configRow.credentialID = uploadConfig.credentialid;
                configRow.fileNameFormat = uploadConfig.fileNameFormat;

                var credentialRow = newData.Credentials.NewCredentialsRow();
                credentialRow.credentialID = uploadConfig.credentialid;
                credentialRow.login = uploadConfig.username;
                credentialRow.password = uploadConfig.password;
                credentialRow.url = uploadConfig.host;
                configRow.name = uploadConfig.name;
                newData.UploadSetting.AddUploadSettingRow(configRow);
                // Any exception from adding the credential row is swallowed. The upload setting
                // row, already added above, is kept even when its credential row is not.
                try
                {
                    newData.Credentials.AddCredentialsRow(credentialRow);
                }
                catch { }
            }
            // Item3 is always "OK" here; failures surface as exceptions that the callers turn into
            // their own results.
            return new Tuple<dataLinkDataSet, List<int>, string, bool, bool>(newData, runNowList, "OK", JSONresponse.reloadGenerals, JSONresponse.reloadSpecifics);
        }

        /// <summary>
        /// Sends a check-in with this machine's IP address. A bare "OK" reply means there is
        /// nothing to apply, and the tuple then carries null data and false flags. Any other reply
        /// is saved to disk and parsed into a full dataset with its run-now list and reload flags.
        /// A parse failure returns null data and an "Error: " message in Item3.
        /// </summary>
        public Tuple<dataLinkDataSet, List<int>,string, bool, bool> checkIn()
        {
            checkInJson.mode = "CheckIn";
            checkInJson.ipAddress = this.ipAddress;
            string json = jss.Serialize(checkInJson);
            string output = uploadJson(json);
            if (output == "OK")
                return new Tuple<dataLinkDataSet, List<int>, string, bool, bool>(null, null, "OK", false, false);            

            // The raw reply, including an empty one from a failed upload, overwrites the file on
            // each non-OK check-in. This write sits outside the try, so an IO failure propagates
            // to the caller.
            using (StreamWriter failed_log = new StreamWriter(Constants.baseSavePath + @"\logs\lastCheckinJson.txt"))
            {
                failed_log.Write(output);
            }

            try
            {
                BARFJson JSONresponse = (BARFJson)jss.Deserialize(output, typeof(BARFJson));
                return convertBarfToData(JSONresponse);
            }
            catch (Exception e)
            {
                return new Tuple<dataLinkDataSet,List<int>, string, bool, bool> (null, null, "Error: " + e.Message, false, false);
            }
        }

        /// <summary>
        /// Ids of items removed locally that the master should delete, sent with a Save request.
        /// Each list is filled from the matching key of saveData's deleteData.
        /// </summary>
        public class DeleteJSON
        {
            public List<int> configIDs { get; set; }
            public List<int> dataSourceIDs { get; set; }
            public List<int> dataSetIDs { get; set; }
            public List<int> uploadConfigids { get; set; }
            public List<int> alarmEmailIDs { get; set; }
            public List<int> userqueries { get; set; }
            public List<int> queryCustomListID { get; set; }
            public List<int> datasetfiles { get; set; }
            public List<int> scheduleIDs { get; set; }
        }
        /// <summary>
        /// The single request body for every mode; mode selects what the master does. barf and
        /// deleteItems are filled only by saveData.
        /// </summary>
        public class CheckInJSON
        {
            public string installID { get; set; }
            public string mode { get; set; }
            public string version { get; set; }
            public string ipAddress { get; set; }
            /// <summary>
            /// Payload for Save requests, built with the same shape that replies use.
            /// </summary>
            public BARFJson barf { get; set; }
            public DeleteJSON deleteItems { get; set; }
        }
        /// <summary>
        /// Body posted by getUploadSettings.
        /// </summary>
        public class CredentialsRequest
        {
            public string installID { get; set; }
            public string pldbID { get; set; }
        }

        /// <summary>
        /// Property names in these DTOs are the JSON member names the serializer writes and reads,
        /// so renaming one changes the wire format.
        /// </summary>
        public class QueryGroup
        {
            public int id { get; set; }
            public string name { get; set; }
            public string softwareList { get; set; }
        }

        public class Software
        {
            public string dbType { get; set; }
            public int id { get; set; }
            public string name { get; set; }
        }

        public class StandardQuery
        {
            public int id { get; set; }
            public string name { get; set; }
            public string query { get; set; }
            public int queryGroupid { get; set; }
            public int softwareid { get; set; }
        }

        /// <summary>
        /// A data source with its full nested tree of configurations, options and live queries.
        /// </summary>
        public class DataSource
        {
            public List<Config> configs { get; set; }
            public List<DataSourceOption> dataSourceOptions { get; set; }
            public List<Liveuserquery> liveuserqueries { get; set; }
            public int id { get; set; }
            public string name { get; set; }
            public int softwareid { get; set; }
            public bool useWindowsAuth { get; set; }
            public bool useODBC { get; set; }
            public bool live { get; set; }
            public bool sisCentralEnabled { get; set; }
        }

        public class DataSourceOption
        {
            public int id { get; set; }
            public string key { get; set; }
            public string value { get; set; }
        }

        /// <summary>
        /// Host, username, password and fileNameFormat are filled only from replies;
        /// uploadConfigToJSON leaves them null when sending.
        /// </summary>
        public class UploadConfig
        {
            public int id { get; set; }
            public string transferType { get; set; }
            public int credentialid { get; set; }
            public string host { get; set; }
            public string username { get; set; }
            public string password { get; set; }
            public string name { get; set; }
            public string fileNameFormat { get; set; }
        }
        public class Credential
        {
            public int id { get; set; }
            public string host { get; set; }
            public string username { get; set; }
            public string password { get; set; }
            public string name { get; set; }
        }

        /// <summary>
        /// Shape of both the master's reply and the Save payload. The reload flags are passed
        /// through convertBarfToData's tuple to the caller.
        /// </summary>
        public class BARFJson
        {
            public List<QueryGroup> QueryGroups { get; set; }
            public List<Software> Software { get; set; }
            public List<StandardQuery> StandardQueries { get; set; }
            public List<DataSource> dataSources { get; set; }
            public List<UploadConfig> uploadConfigs { get; set; }
            public bool reloadGenerals { get; set; }
            public bool reloadSpecifics { get; set; }
            public string email { get; set; }
            public List<LiveDataType> LiveDataType  { get; set; }
            public List<LiveStandardQuery> LiveStandardQueries { get; set; }
            public List<SisCentralRequest> SISCentralRequests { get; set; }
            public List<SISCentralRequestType> SISCentralRequestType { get; set; }
            public List<SISCentralQuery> SISCentralQueries { get; set; }        }

        public class Dataset
        {
            public List<DatasetFile> datasetfiles { get; set; }
            public int id { get; set; }
            public string name { get; set; }
            public List<DatasetCustomList> queryCustomList { get; set; }
            /// <summary>
            /// Object rather than int so that a JSON null can be told apart from a group id; see
            /// convertBarfToData and dataSetToJSON.
            /// </summary>
            public Object queryGroupid { get; set; }
            public List<Schedule> schedules { get; set; }
            public List<UserQuery> userqueries { get; set; }
            /// <summary>
            /// Set by the server to request an immediate run, and set by saveData for ids in its
            /// runNowList.
            /// </summary>
            public bool runNow { get; set; }
        
            public string request_id { get; set; }
        }

        public class DatasetCustomList
        {
            public int id { get; set; }
            public int stdQueryid { get; set; }
        }


        public class Config
        {
            public List<AlarmEmail> alarmEmails { get; set; }
            public List<Dataset> dataSets { get; set; }
            public string domain { get; set; }
            public int id { get; set; }
            public string name { get; set; }
            public string password { get; set; }
            public int uploadConfigid { get; set; }
            public string user { get; set; }
        }

        /// <summary>
        /// executionTime is text such as "07:30:00"; see the parsing in convertBarfToData.
        /// </summary>
        public class Schedule
        {
            public string executionTime { get; set; }
            public bool friday { get; set; }
            public int id { get; set; }
            public bool monday { get; set; }
            public bool saturday { get; set; }
            public bool sunday { get; set; }
            public bool thursday { get; set; }
            public bool tuesday { get; set; }
            public bool wednesday { get; set; }
        }

        public class DatasetFile
        {
            public string dataPath { get; set; }
            public int id { get; set; }
        }

        public class UserQuery
        {
            public int id { get; set; }
            public string name { get; set; }
            public string query { get; set; }
        }

        public class AlarmEmail
        {
            public string emailAddress { get; set; }
            public int id { get; set; }
        }

        public class LiveDataType
        {
            public int id { get; set; }
            public string name { get; set; }
        }
        public class LiveStandardQuery
        {
            public int id { get; set; }
            public int livedatatype { get; set; }
            public string name { get; set; }
            public string query { get; set; }
            public int softwareid { get; set; }
        }
        public class Liveuserquery
        {
            public int id { get; set; }
            public int livedatatype { get; set; }
            public string name { get; set; }
            public string query { get; set; }
            public string varmap { get; set; }
        }
        public class SisCentralRequest
        {
            public int dataSourceID { get; set; }
            public string keys { get; set; }
            public string resultid { get; set; }
            public int sisCentralRequestTypeID { get; set; }
            public string returnUrl { get; set; }
        }
        public class SISCentralRequestType
        {
            public int id { get; set; }
            public string name { get; set; }
        }
        public class SISCentralQuery
        {
            public int softwareID { get; set; }
            public string name { get; set; }
            public string query { get; set; }
            public int sisCentralRequestTypeID { get; set; }
            public int sisCentralQueryID { get; set; }
        }

        /// <summary>
        /// Posts a UTF-8 JSON body to the given URL, or to masterCheckinLocation when none is
        /// given, and returns the reply decoded as UTF-8. Every exception is logged with the target
        /// URL and turned into an empty string, so callers learn of failure only through that empty
        /// reply.
        /// </summary>
        private string uploadJson(string jsonString, String location = "")
        {
            if (location == "")
                location = masterCheckinLocation;
            
            try
            {
                // This sets the process-wide protocol list on every call, which affects all other
                // connections made in the process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                // The current timeout property is applied per call, which is what lets
                // reloadData's temporary value take effect.
                client.timeout = timeout;
                Byte[] jsonStringBytes = Encoding.UTF8.GetBytes(jsonString);
                var returnData = client.UploadData(location, "POST", jsonStringBytes);
                var output = Encoding.UTF8.GetString(returnData);
                return output;
            }
            catch (Exception ex)
            {
                this.log.writeLog("Error while trying to connect. " + ex.Message + "\r\nlocation:" + location, false);
                return "";
            }
        }

        public void uploadAlarm(string error, String location, int dataSourceID)
        {
        }

        /// <summary>
        /// Save without requesting any immediate runs.
        /// </summary>
        public dataLinkDataSet saveData(dataLinkDataSet allData, Dictionary<string, List<int>> deleteData)
        {
            return this.saveData(allData,deleteData,null);
        }

        /// <summary>
        /// Pushes the whole local settings dataset plus pending deletions to the master, and
        /// returns the dataset rebuilt from the reply, or null if the reply cannot be parsed.
        /// deleteData must contain all nine keys read below, even if a list is empty, or the
        /// indexer throws KeyNotFoundException.
        /// </summary>
        public dataLinkDataSet saveData(dataLinkDataSet allData, Dictionary<string, List<int>> deleteData, List<int> runNowList)
        {

            // The ...ToJSON helpers read this field, so it must be replaced before they run.
            this.allDataLinkSettings = allData;
            checkInJson.mode = "Save";
            var dataSources = new List<DataSource>();
            var uploadConfigs = new List<UploadConfig>();
            var delete = new DeleteJSON();
            delete.configIDs = deleteData["configIDs"];
            delete.dataSourceIDs = deleteData["dataSourceIDs"];
            delete.dataSetIDs = deleteData["dataSetIDs"];
            delete.alarmEmailIDs = deleteData["alarmEmailIDs"];
            // Local key names differ from the JSON names; for example, "uploadSettingIDs" is sent
            // as uploadConfigids.
            delete.uploadConfigids = deleteData["uploadSettingIDs"];
            delete.queryCustomListID = deleteData["dataSetCustomQueryListIDs"];
            delete.userqueries = deleteData["customerQueryIDs"];
            delete.datasetfiles = deleteData["dataSetFileIDs"];
            delete.scheduleIDs = deleteData["scheduleIDs"];


            foreach (dataLinkDataSet.DataSourceRow dataSource in allDataLinkSettings.DataSource)
            {
                dataSources.Add(dataSourceRowToJSON(dataSource));
            }
            if (runNowList != null)
            {
                if (runNowList.Count > 0)
                {
                    // Flattens every data source's configs and their datasets, skipping null
                    // lists, and flags each dataset whose id is in runNowList. For example, with
                    // runNowList [5], only dataset 5 is sent with runNow true.
                    foreach (var dataSourceDataset in dataSources.Where(dataSource => dataSource.configs != null).SelectMany(dataSource => dataSource.configs, (dataSource, config) => new {dataSource, config}).Where(c => c.config.dataSets != null).SelectMany(c => c.config.dataSets, (c, dataSet) => new {c, dataSet}).Where(c => runNowList.Contains(c.dataSet.id)).Select(c => c.dataSet))
                    {
                        dataSourceDataset.runNow = true;
                    }
                }
            }
            foreach (dataLinkDataSet.UploadSettingRow uploadSetting in allDataLinkSettings.UploadSetting)
            {
                uploadConfigs.Add(uploadConfigToJSON(uploadSetting));
            }

            var barf = new BARFJson();
            barf.dataSources = dataSources;
            barf.uploadConfigs = uploadConfigs;
            checkInJson.barf = barf;
            checkInJson.deleteItems = delete;


            
            string json = jss.Serialize(checkInJson);
            string output = uploadJson(json);
            try
            {
                BARFJson JSONresponse = (BARFJson)jss.Deserialize(output, typeof(BARFJson));
                // Only the dataset is returned; the run-now ids and reload flags from the reply
                // are dropped here.
                return convertBarfToData(JSONresponse).Item1;
            }
            catch
            {
                this.log.writeLog("Error saving to master.", false);
                return null;
            }

        }

        /// <summary>
        /// Only replaces the dataset the JSON helpers read; nothing is sent to the master.
        /// </summary>
        public Boolean createDataSources(dataLinkDataSet allData)
        {
            allDataLinkSettings = allData;
            return true;
        }

        /// <summary>
        /// Builds the same data source list that saveData builds inline, from the current
        /// allDataLinkSettings.
        /// </summary>
        private List<DataSource> createDataSourceJsonList()
        {
            var dataSources = new List<DataSource>();

            foreach (dataLinkDataSet.DataSourceRow dataSource in allDataLinkSettings.DataSource)
            {
                dataSources.Add(dataSourceRowToJSON(dataSource));
            }

            return dataSources;
        }

        /// <summary>
        /// Converts one configuration row into the nested JSON form, pulling its datasets and alarm
        /// emails from allDataLinkSettings by configurationID. The upload setting is sent by id
        /// only.
        /// </summary>
        private Config configurationRowToJSON(dataLinkDataSet.ConfigurationRow config)
        {
            var configObj = new Config();
            configObj.id = config.configurationID;
            configObj.name = config.name;
            configObj.domain = config.runAsDomain;
            configObj.password = config.runAsPass;
            configObj.user = config.runAsUser;


            var dataSets = new List<Dataset>();

            // DataTable.Select with a filter string; the integer id is concatenated directly into
            // the expression.
            foreach (dataLinkDataSet.DataSetRow dataSet in allDataLinkSettings.DataSet.Select("configurationID=" + config.configurationID))
            {
                dataSets.Add(dataSetToJSON(dataSet));
            }


            var alarmEmails = new List<AlarmEmail>();

            foreach (dataLinkDataSet.AlarmEmailRow alarmEmailRow in allDataLinkSettings.AlarmEmail.Select("configurationID=" + config.configurationID))
            {
                var alarmEmail = new AlarmEmail();
                alarmEmail.id = alarmEmailRow.alarmEmailID;
                alarmEmail.emailAddress = alarmEmailRow.emailAddress;
                alarmEmails.Add(alarmEmail);
            }

            configObj.dataSets = dataSets;
            configObj.alarmEmails = alarmEmails;
            configObj.uploadConfigid = config.uploadSettingID;

            return configObj;

        }

        /// <summary>
        /// Converts one data source row and all its child rows into the nested JSON form by
        /// filtering the related tables on dataSourceID.
        /// </summary>
        private DataSource dataSourceRowToJSON(dataLinkDataSet.DataSourceRow source)
        {
            var dataSource = new DataSource();
            dataSource.id = source.dataSourceID;
            // -1 is the synthetic "File Upload Only" software added by convertBarfToData, so it is
            // sent as 0 rather than as a real software id.
            if (source.softwareID == -1)
                dataSource.softwareid = 0;
            else
                dataSource.softwareid = source.softwareID;
            dataSource.name = source.name;
            dataSource.useODBC = source.useODBC;
            dataSource.useWindowsAuth = source.useWindowsAuthentication;
            dataSource.live = source.liveEnabled;
            dataSource.sisCentralEnabled = source.sisCentralEnabled;
           
            // Live user queries are always sent as an empty list, whatever the local
            // LiveUserQueries table holds.
            dataSource.liveuserqueries = new List<Liveuserquery> ();


            var configs = new List<Config>();

            foreach (dataLinkDataSet.ConfigurationRow configuration in allDataLinkSettings.Configuration.Select("dataSourceID=" + source.dataSourceID))
            {
                configs.Add(configurationRowToJSON(configuration));
            }

            var dataSourceOptions = new List<DataSourceOption>();


            foreach (dataLinkDataSet.DataSourceOptionRow dataSourceOptionRow in allDataLinkSettings.DataSourceOption.Select("dataSourceID=" + source.dataSourceID))
            {
                var dataSourceOption = new DataSourceOption();
                dataSourceOption.id = dataSourceOptionRow.dataSourceOptionID;
                dataSourceOption.key = dataSourceOptionRow.name;
                dataSourceOption.value = dataSourceOptionRow.value;
                dataSourceOptions.Add(dataSourceOption);
            }

            dataSource.dataSourceOptions = dataSourceOptions;
            dataSource.configs = configs;
            return dataSource;
        }

        /// <summary>
        /// Converts one dataset row into its JSON form with its files, schedules and user queries,
        /// each pulled from allDataLinkSettings by dataSetID.
        /// </summary>
        private Dataset dataSetToJSON(dataLinkDataSet.DataSetRow set)
        {
            var datasetFiles = new List<DatasetFile>();
            foreach (dataLinkDataSet.FileRow fileRow in allDataLinkSettings.File.Select("dataSetID=" + set.dataSetID))
            {
                var file = new DatasetFile();
                file.id = fileRow.fileID;
                file.dataPath = fileRow.dataPath;
                datasetFiles.Add(file);
            }

            var schedules = new List<Schedule>();

            foreach (dataLinkDataSet.ScheduleRow schedule in allDataLinkSettings.Schedule.Select("dataSetID=" + set.dataSetID))
            {
                var sch = new Schedule();
                sch.id = schedule.scheduleID;
                sch.monday = schedule.monday;
                sch.tuesday = schedule.tuesday;
                sch.wednesday = schedule.wednesday;
                sch.thursday = schedule.thursday;
                sch.friday = schedule.friday;
                sch.saturday = schedule.saturday;
                sch.sunday = schedule.sunday;
                // TimeSpan.ToString gives "hh:mm:ss", for example "07:30:00", which
                // convertBarfToData parses back to the same hours and minutes.
                sch.executionTime = schedule.timeToExecute.ToString();
                schedules.Add(sch);
            }

            var userqueries = new List<UserQuery>();


            foreach (dataLinkDataSet.CustomerQueryRow query in allDataLinkSettings.CustomerQuery.Select("dataSetID=" + set.dataSetID))
            {
                var q = new UserQuery();
                q.id = query.customerQueryID;
                q.name = query.name;
                q.query = query.value;
                userqueries.Add(q);
            }

            var dataset = new Dataset();
            dataset.id = set.dataSetID;
            dataset.name = set.name;
            // A standard query class is sent as queryGroupid with an empty custom list. The custom
            // class leaves queryGroupid null and sends the dataset's chosen standard queries
            // instead, which convertBarfToData reads back as the custom class.
            if (set.queryClassID != Constants.customQueryClassID)
            {
                dataset.queryGroupid = set.queryClassID;
                dataset.queryCustomList = new List<DatasetCustomList>();
            }
            else
            {
                var queryCustomLists = new List<DatasetCustomList>();
                foreach (dataLinkDataSet.DataSetQueryListRow queryCustomList in allDataLinkSettings.DataSetQueryList.Select("dataSetID=" + set.dataSetID))
                {
                    var qcl = new DatasetCustomList();
                    qcl.id = queryCustomList.dataSetQueryListID;
                    qcl.stdQueryid = queryCustomList.queryID;
                    queryCustomLists.Add(qcl);
                }
                dataset.queryCustomList = queryCustomLists;
            }
            dataset.schedules = schedules;
            dataset.datasetfiles = datasetFiles;
            dataset.userqueries = userqueries;
            return dataset;
        }

        /// <summary>
        /// Sends only the id, transfer type, credential id and name of an upload setting; the
        /// credential details and file name format are not included.
        /// </summary>
        private UploadConfig uploadConfigToJSON(dataLinkDataSet.UploadSettingRow usr)
        {
            var configObj = new UploadConfig();
            configObj.id = usr.uploadSettingID;
            configObj.transferType = usr.transferType;
            configObj.credentialid = usr.credentialID;
            configObj.name = usr.name;
            return configObj;
        }
    }

}
