using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Timers;
using System.Web.Script.Serialization;
using DataLinkSharedClasses;
using Microsoft.Win32;
using NetFwTypeLib;
using Newtonsoft.Json;
using Timer = System.Timers.Timer;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using CERTENROLLLib;
using System.Security.AccessControl;
using System.Security.Principal;

namespace GalneVel {
	/// <summary>
	///     The service that extracts info from LordeRix.
	/// </summary>
	public partial class GalneVel : ServiceBase {
        private class SISCentralRequest
        {
            public int dataSourceID { get; set; }
            public string keys { get; set; }
            public string resultID { get; set; }
            public string returnUrl { get; set; }
            public string runAsUser { get; set; }
            public string runAsPass { get; set; }
            public string runAsDomain { get; set; }
            public string softwareName { get; set; }
            public int softwareID { get; set; }
            public string dbType { get; set; }
            public bool useODBC { get; set; }

            public string requestTypeName { get; set; }
            public int sisCentralRequestTypeID { get; set; }
        }
        #region Fields
        private dataLinkDataSet allDataLinkData;

        private static Timer checkTime;

		/// <summary>
		///     The event log is ALWAYS LordeRix because we want all data sources/datasets/etc to share it
		/// </summary>
		private DataLinkLogger log;

		private MasterCommunicator master;
		private WebProxy proxy;
		private WebServer ws;
		private List<RunningDataSet> runningDataSets;
		private dataLinkDataSet responseData;
        private bool liveEnabled;



		/// <summary>
		///     The actual event log object that logs in the Windows event log.
		/// </summary>
		public EventLog GalneVelEventLog;
        #endregion

		public GalneVel() {
			InitializeComponent();

			// This is currently here due to an SDK bug -- it must be called or else an "event log disabled error" occurs.
			if (!EventLog.SourceExists("PLSource")) {
				EventLog.CreateEventSource("PLSource", "PLExtractorLog");
			}

			this.GalneVelEventLog.Source = "PLSource";
			this.GalneVelEventLog.Log = "PLExtractorLog";
            try {
            this.GalneVelEventLog.MaximumKilobytes = 10240;
            this.GalneVelEventLog.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded, 5);
            } catch (NotSupportedException) { // Mono's event log has no size or overflow settings
            }

			// Instantiate the DLL that consists of all the (reusable) classes.
			// This handles all multi-threaded logging in one place for the service as a whole.
			log = new DataLinkLogger("", GalneVelEventLog);
		}

		

		protected override void OnStart(string[] args) {
			log.writeLog("DataLink has started", false);
			runningDataSets = new List<RunningDataSet>();

			if (File.Exists(Constants.proxySavePath)) {
				Stream openFileStream = File.Open(Constants.proxySavePath, FileMode.Open);
				try {
					BinaryFormatter deserializer = new BinaryFormatter();
					proxy = (WebProxy) deserializer.Deserialize(openFileStream);
				} catch (Exception) {
				}
				openFileStream.Close();
			}

			string installID = "";
			RegistryKey regKey;

			try {
				regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\LordeRix", true);
				if (regKey == null) {
					log.writeLog("Key doesn't exist; creating", false);
					Registry.LocalMachine.CreateSubKey(@"SOFTWARE\LordeRix");
					regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\LordeRix", true);
					//If we don't have a key, then we can't possibly have an install ID. Generate one now, and set it up
					installID = InstallationCodeGenerator.Value();
					regKey.SetValue("InstallID", installID);
					regKey.SetValue("MasterLocation", "https://dlmaster.example/");
				} else {
					// Read String[] of value names 
					var valueNames = regKey.GetValueNames();

					// Get InstallID
					log.writeLog("Key existed. Loading", false);
					installID = regKey.GetValue("InstallID").ToString();

					if (!valueNames.Contains("MasterLocation")) {
						regKey.SetValue("MasterLocation", "https://dlmaster.example/");
					}
				}

				if (installID == "") {
					regKey.SetValue("InstallID", InstallationCodeGenerator.Value());
					installID = regKey.GetValue("InstallID").ToString();
					regKey.Close();
				}
			} catch (Exception ex) // Something went really wrong. If we can't get to this key, we likely can't save files either.
			{
				log.writeLog("Failed to read registry key. Error is:" + ex.Message, EventLogEntryType.Error, false);
				//This will likely cause the service to not impersonate other users, but that's ok we don't really use this piece of functionality
				installID = InstallationCodeGenerator.Value();
			}

			DateTime nextRunTime = new DateTime(DateTime.Now.AddMinutes(1).Year, DateTime.Now.AddMinutes(1).Month, DateTime.Now.AddMinutes(1).Day, DateTime.Now.AddMinutes(1).Hour, DateTime.Now.AddMinutes(1).Minute, 30);
			TimeSpan diff = nextRunTime - DateTime.Now;
			checkTime = new Timer(diff.TotalMilliseconds);
			checkTime.Elapsed += checkTime_Elapsed;
			checkTime.Enabled = true;
			log.writeLog("Timer has started", EventLogEntryType.Information, false);

			// Create a communicator for uploading/download files from/to the master
			master = new MasterCommunicator(installID, allDataLinkData, Assembly.GetEntryAssembly().GetName().Version.ToString(), proxy);

			// Load up current data from the master
			master.timeout = 30;
			allDataLinkData = master.reloadData(30);

			// Load up some data from the previous config file if we can't communicate with the master
			if (allDataLinkData == null) {
				if (File.Exists(Constants.configFilePath)) {
					Stream openFileStream = File.Open(Constants.configFilePath, FileMode.Open);
					try {
						BinaryFormatter deserializer = new BinaryFormatter();
						allDataLinkData = (dataLinkDataSet) deserializer.Deserialize(openFileStream);
					} catch (Exception) {
					}
					openFileStream.Close();
				} else {
					allDataLinkData = new dataLinkDataSet();
				}
			}

			//Attempt to set the service to automatically restart on failure
			try {
				var startInfo = new ProcessStartInfo() {
					FileName = "sc",
					WindowStyle = ProcessWindowStyle.Hidden,
					Arguments = string.Format("failure \"{0}\" reset= 60 actions= restart/0/restart/0/", "GalneVel")
				};

				Process.Start(startInfo);
				log.writeLog("Service set to auto-restart on error", false);
			} catch {

			}

			//Load the old data source dictionary, then delete it.
			//This should be a one-time thing for users with a version before 3.1
			loadDataSetDict();
            GetPublicIP();

			liveEnabled = checkToEnableLive();

            if (liveEnabled) enableLive();
        }

        protected override void OnStop() {
            if (liveEnabled)
            {
                try
                {
                    disableLive();
                    removeFirewallRule();
                }
                catch
                {
                }
            }

			log.writeLog("DataLink has stopped", EventLogEntryType.Information, false);
		}

		private string findFirewallRuleStatus() {
			//See if firewall rule exists
			var firewallPolicyType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
			var firewallPolicy = (INetFwPolicy2) Activator.CreateInstance(firewallPolicyType);
			var dataLinkRule = firewallPolicy.Rules.OfType<INetFwRule>().Where(x => x.Name == "DataLinkAPI").FirstOrDefault();

			if (dataLinkRule == null) { return "DNE"; } else {
				return dataLinkRule.Enabled.ToString();
			}
		}

		private void removeFirewallRule() {
			log.writeLog("Removing firewall entry", false);
			//See if firewall rule exists
			var firewallPolicyType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
			var firewallPolicy = (INetFwPolicy2) Activator.CreateInstance(firewallPolicyType);
			firewallPolicy.Rules.Remove("DataLinkAPI");


		}

		private static void addFirewallRule() {
			// Create a new firewall policy manager to get the type of current profile
			Type managerType = Type.GetTypeFromProgID("HNetCfg.FwMgr");
			INetFwMgr manager = (INetFwMgr) Activator.CreateInstance(managerType);

			try {
				// Get the type of the firewall rule (that has a limited set of properties)
				Type openPortType = Type.GetTypeFromProgID("HNetCfg.FWOpenPort");
				// Create an instance of the firewall rule
				INetFwOpenPort port = (INetFwOpenPort) Activator.CreateInstance(openPortType);

				// Get the current profile type of the Firewall
				INetFwProfile profile = manager.LocalPolicy.CurrentProfile;

				port.Scope = NET_FW_SCOPE_.NET_FW_SCOPE_ALL;
				port.Enabled = true;
				port.Protocol = NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP;
				port.Name = "DataLinkAPI"; // The name of the rule; used to query firewall settings
				port.Port = 8888; // Listening port
				// Add the firewall port rule to the current profile, without refreshing the group policy
				profile.GloballyOpenPorts.Add(port);
			} catch (Exception) {
			}
		}

		private void GetPublicIP() {
			var IP = "";
			try {
				string url = "http://checkip.dyndns.org";
				WebRequest req = WebRequest.Create(url);
				WebResponse resp = req.GetResponse();
				var sr = new StreamReader(resp.GetResponseStream());
				var response = sr.ReadToEnd().Trim();
				var parts = response.Split(':');
				var afterColon = parts[1].Substring(1);
				var ipAndMarkup = afterColon.Split('<');
				IP = ipAndMarkup[0];
			} catch {
				IP = "";
			}

			// We need to keep track of our IP address as it sometimes changes without us noticing, if that happens we have some reordering to do.
			// For now we are always getting it on check-in and passing it back to the master. 
			master.ipAddress = IP;
		}

		[MethodImpl(MethodImplOptions.Synchronized)] // one check-in at a time: a check-in waiting for a long run is still going at the next tick
		private void checkIn() {
			//Get the IP as a parallel thread so that check-in function isn't hung up waiting for the public IP find to happen
			var IPFindThread = new Thread(GetPublicIP);
			IPFindThread.Start();
			
			// Response data will come back as a new data set. It will replace all tables inside our old data set object.
			var checkInResult = master.checkIn();

			var reloadGenerals = checkInResult.Item4;
			var reloadSpecifics = checkInResult.Item5;

			if (checkInResult.Item1 == null && checkInResult.Item3 == "OK") {
				log.writeLog("Checked in; no updates", false); //if the result is null and the message is "ok", no changes: pass
			} else if (checkInResult.Item1 == null) {
				log.writeLog("Error checking in to Master. Making no changes.", false);
			} else {
				log.writeLog("Checked in and found updates. Applying...", EventLogEntryType.Information, false);
				responseData = checkInResult.Item1;
				List<int> runSetIDs = checkInResult.Item2;

				// Apply all new data to the live dataset.
				bool finished = false;
				if (runningDataSets.Count != 0)
				    log.writeLog("Delaying update until all data sets are done running", EventLogEntryType.Information, false);
				while (!finished) {
					lock (allDataLinkData) { // the timer thread adds runs to the list and reads the settings
					if (runningDataSets.Count != 0) {
						var finishedSets = new List<RunningDataSet>();
						foreach (RunningDataSet rds in runningDataSets) {
							if (rds.isFinished) finishedSets.Add(rds);
						}
						runningDataSets = runningDataSets.Except(finishedSets).ToList();
					} else {
						foreach (System.Data.DataTable t in responseData.Tables) {
							if (reloadGenerals && Constants.generalsTables.Contains(t.TableName) || reloadSpecifics && Constants.specificsTables.Contains(t.TableName) || t.TableName == "SISCentralRequest") {
								allDataLinkData.Tables[t.TableName].Clear();
								allDataLinkData.Merge(t);
							}
						}

						log.writeLog("Finished applying updates.", EventLogEntryType.Information, false);
						finished = true;
					}
					}
				}

				if (runSetIDs.Count > 0)
					log.writeLog("Found sets to run now.", false);
				foreach (var sID in runSetIDs) {
					runDataSet(allDataLinkData.DataSet.FindBydataSetID(sID));
				}

				//We will also get any SIS Central Requests that need to be processed
				if (allDataLinkData.SISCentralRequest.ToList().Count > 0)
                {
					log.writeLog("Found SIS Central Request(s) to run in the JSON. Building them.", false);
					//Get our requests. We'll need to add the software and configuration/server info to each of them

					List<SISCentralRequest> sisCentralRequests = new List<SISCentralRequest>();

					foreach (var scr in allDataLinkData.SISCentralRequest)
                    {
						var configurationRow = scr.DataSourceRow.GetConfigurationRows()[0];
						var dataSourceRow = scr.DataSourceRow;
						SISCentralRequest sisCentral = new SISCentralRequest()
						{
							dataSourceID = scr.dataSourceID,
							keys = scr.keys,
							resultID = scr.resultID,
							requestTypeName = scr.SISCentralRequestTypeRow.name,
							sisCentralRequestTypeID = scr.sisCentralRequestTypeID,
							returnUrl = scr.returnUrl,
							runAsPass = configurationRow.runAsPass,
							runAsUser = configurationRow.runAsUser,
							runAsDomain = configurationRow.runAsDomain,
							dbType = dataSourceRow.SoftwareRow.dbType,
							softwareName = dataSourceRow.SoftwareRow.name,
							softwareID = dataSourceRow.softwareID,
							useODBC = dataSourceRow.useODBC
						};
						
						sisCentralRequests.Add(sisCentral);
                    }

					//Clear our data set
					allDataLinkData.SISCentralRequest.Clear();

					//Start our SIS central thread
					runSISCentralRequests(sisCentralRequests);
                }

				Stream openFileStream = File.Open(Constants.configFilePath, FileMode.Create);
				var binaryFormatter = new BinaryFormatter();
				binaryFormatter.Serialize(openFileStream, allDataLinkData);
				openFileStream.Close();

				//Give our service uninhibted access to the config file. Only the service's own account: the service loads this file at startup,
                //so no other user may write it!
				try {
				FileSecurity fileSecurity = File.GetAccessControl(Constants.configFilePath);
				fileSecurity.PurgeAccessRules(new NTAccount("Everyone")); // the full control that earlier versions gave everyone
				fileSecurity.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User, FileSystemRights.FullControl, AccessControlType.Allow));
				File.SetAccessControl(Constants.configFilePath, fileSecurity);
				} catch (PlatformNotSupportedException) { // no file ACLs under Mono
				}
			}
		}

		private void runSISCentralRequests(List<SISCentralRequest> requests) {
			log.writeLog("Found " + requests.Count + " SIS Central request(s)", false);
			foreach (var request in requests)
			{
				//INITIALIZE IMPERSONATION
				bool canImpersonate = false;
				WindowsImpersonator impersonator = null;
				if (request.runAsUser != "" && request.runAsPass != "")
				{
					impersonator = new WindowsImpersonator(request.runAsUser, request.runAsPass, request.runAsDomain);
					if (impersonator.Impersonate())
					{
						canImpersonate = true;
						log.writeLog(" Running as user: " + WindowsIdentity.GetCurrent().Name, EventLogEntryType.Information, false);
					}
					else
					{
						log.writeLog(" Could not run as user " + request.runAsUser + ". Reverting to default user.", EventLogEntryType.Information, false);
					}
				}
				else
					log.writeLog("Running as: " + WindowsIdentity.GetCurrent().Name, EventLogEntryType.Information, false);

				log.writeLog("Running request:" + request.resultID, false);
				Queue<object> toSend = new Queue<object>();
				var queryExecuter = QueryExecuter.getQueryExecuter(getDataSourceDict(request.dataSourceID), request.softwareName, request.dbType, false, request.useODBC);
				var filterString = "sisCentralRequestTypeID=" + request.sisCentralRequestTypeID + " AND softwareID=" + request.softwareID;
				DataRow[] allQueries = allDataLinkData.SISCentralQuery.Select(filterString);

				//Expose secret and keys. If all is well, it is a JSON with these two fields. Otherwise we can assum it is just the key
				string siteID = "";
				string sharedSecret = "";

				try {
					var keyDict = JsonConvert.DeserializeObject<Dictionary<string, string>>(request.keys);


					keyDict.TryGetValue("sharedSecret", out sharedSecret);
					keyDict.TryGetValue("siteID", out siteID);
				} catch {
					log.writeLog("Request keys are not in JSON format; using the old key format.", false);
					//If we couldn't serialize the key as a JSON, then the keys are stored in the old "key" and "secret" format, not the new "Site ID" and "shared secret" format
					siteID = "1234";
					sharedSecret = "secret12345";
				}

				//Loop through our 'queries' and add all our responses to the queue. Do paging below.
				foreach (DataRow q in allQueries)
				{
					dataLinkDataSet.SISCentralQueryRow sq = (dataLinkDataSet.SISCentralQueryRow)q;

					log.writeLog("Found query " + sq.name.ToUpper() + " to run for the request. Running...", false);

					bool runSuccessful = true;
					//InformationNow is special. We don't want to check for duplicates in rows, since we will almost never get a whole column of nulls, so just add everything!
					if (sq.SoftwareRow.name == "InformationNow-API")
					{
						var watch = System.Diagnostics.Stopwatch.StartNew();
						var results = queryExecuter.executeQuery(sq.query, true);
						watch.Stop();
						var t = watch.Elapsed;
						string elapsedTime = string.Format("{0:00} hours {1:00} minutes {2:00}.{3:000} seconds", t.Hours, t.Minutes, t.Seconds, t.Milliseconds);
						log.writeLog(sq.name.ToUpper() + " query finished running in: " + elapsedTime, false);
						foreach (var r in results)
						{
							toSend.Enqueue(r);
						}

					}
					else
					{
						var watch = System.Diagnostics.Stopwatch.StartNew();
						var results = queryExecuter.executeQuery(sq.query, false);
						watch.Stop();
						var t = watch.Elapsed;
						string elapsedTime = string.Format("{0:00} hours {1:00} minutes {2:00}.{3:00000} seconds", t.Hours, t.Minutes, t.Seconds, t.Milliseconds/10);
						log.writeLog(sq.name.ToUpper() + " query finished running in: " + elapsedTime, false);
						
						if (results == null) {
							log.writeLog("No results due to error running the query.", false);
							break;
						}

						object[] headers = new object[] { };

						log.writeLog("Finished running query. Starting to get results...", false);
						var resultsCounter = 0;
						var pageCounter = 0;
						bool last = false;
						using (var enr = results.GetEnumerator())
						{
							//There is an issue here where the first row/results wouldn't get added because move next wasn't called
							//however, if we call move next I was worried it would skip to the 2nd row. Thus, we set headers to the value of
							//Current right now, then call move next. We also have a condition in our while to make sure headers don't get re-set.
							//Essentially we are hijacking the iteration to set the first row to headers. 
							try { enr.MoveNext(); } catch (Exception ex) { //the query runs (and fails) at the first MoveNext
								log.writeLog("No results due to error running the query. " + ex.Message, false);
								break;
							}
							var thisSection = (List<object>)enr.Current;
							headers = (object[]) thisSection[0];
							if (enr.MoveNext()) //only a header and no section of rows after it: nothing to send
							do {

								thisSection = (List<object>)enr.Current;
								foreach (object[] row in thisSection) {
									if (request.requestTypeName.Contains("person"))
									{
										//Make new Person, roles, and memberships
										Role role = new Role();
										Person p = new Person();
										InstitutionRole instRole = new InstitutionRole();
										instRole.primaryRoleType = true;

										//Give our person a default role, depending on what request type it is
										if (request.requestTypeName == "personStudent")
										{
											role.institutionRole["student"] = instRole;
											p.roles.Add("institutionRole", role);
										}
										else if (request.requestTypeName == "personStaff")
										{
											role.institutionRole["staff"] = instRole;
											p.roles.Add("institutionRole", role);
										}
										else //person
										{
											role.institutionRole["other"] = instRole;
											p.roles.Add("institutionRole", role);
										}

										var dictCounter = -1;
										foreach (var column in headers)
										{
											dictCounter++;
											if (row[dictCounter].ToString() == "") { continue; }




											switch (column.ToString())
											{
												case "sourcedId.refAgentInstanceId":
													p.sourcedId.refAgentInstanceId = row[dictCounter].ToString();
													break;
												case "sourcedId.sourcedId":
													p.sourcedId.sourcedId = row[dictCounter].ToString();
													break;
												case "names.full.last":
													p.names["full"].last = row[dictCounter].ToString();
													break;
												case "names.full.first":
													p.names["full"].first = row[dictCounter].ToString();
													break;
												case "names.full.middle":
													p.names["full"].middle = row[dictCounter].ToString();
													break;
												case "grade":
													p.demographics["primary"]._grade = row[dictCounter].ToString();
													break;
												case "gender":
													p.demographics["primary"].gender = row[dictCounter].ToString();
													break;
												case "demographics.eventDate.birth":
													p.demographics["primary"].eventDate.birth = row[dictCounter].ToString();
													break;
												case "contacts.emailPrimary":
													p.contacts.emailPrimary = row[dictCounter].ToString();
													break;
												case "contacts.emailHomePrimary":
													p.contacts.emailHomePrimary = row[dictCounter].ToString();
													break;
												case "contacts.emailSecondary":
													p.contacts.emailSecondary = row[dictCounter].ToString();
													break;
												case "contacts.emailSchoolPrimary":
													p.contacts.emailSchoolPrimary = row[dictCounter].ToString();
													break;
												case "contacts.emailSchoolSecondary":
													p.contacts.emailSchoolSecondary = row[dictCounter].ToString();
													break;
												case "contacts.emailHomeSecondary":
													p.contacts.emailHomeSecondary = row[dictCounter].ToString();
													break;
												case "contacts.emailPersonalPrimary":
													p.contacts.emailPersonalPrimary = row[dictCounter].ToString();
													break;
												case "contacts.emailPersonalSecondary":
													p.contacts.emailPersonalSecondary = row[dictCounter].ToString();
													break;
												case "contacts.emailWorkPrimary":
													p.contacts.emailWorkPrimary = row[dictCounter].ToString();
													break;
												case "contacts.emailWorkSecondary":
													p.contacts.emailWorkSecondary = row[dictCounter].ToString();
													break;
												case "contacts.telephoneHomePrimary":
													p.contacts.telephoneHomePrimary = row[dictCounter].ToString();
													break;
												case "contacts.telephoneWorkPrimary":
													p.contacts.telephoneWorkPrimary = row[dictCounter].ToString();
													break;
												case "contacts.telephone":
													p.contacts.telephone = row[dictCounter].ToString();
													break;
												case "contacts.telephoneHome":
													p.contacts.telephoneHome = row[dictCounter].ToString();
													break;
												case "contacts.telephoneHomeSecondary":
													p.contacts.telephoneHomeSecondary = row[dictCounter].ToString();
													break;
												case "contacts.telephonePrimary":
													p.contacts.telephonePrimary = row[dictCounter].ToString();
													break;
												case "contacts.telephoneWork":
													p.contacts.telephoneWork = row[dictCounter].ToString();
													break;
												case "contacts.telephoneSecondary":
													p.contacts.telephoneSecondary = row[dictCounter].ToString();
													break;
												case "contacts.telephoneWorkSecondary":
													p.contacts.telephoneWorkSecondary = row[dictCounter].ToString();
													break;
												case "contacts.sms":
													p.contacts.sms = row[dictCounter].ToString();
													break;
												case "contacts.pager":
													p.contacts.pager = row[dictCounter].ToString();
													break;
												case "contacts.mobile":
													p.contacts.mobile = row[dictCounter].ToString();
													break;
												case "contacts.mobileHome":
													p.contacts.mobileHome = row[dictCounter].ToString();
													break;
												case "contacts.mobileHomePrimary":
													p.contacts.mobileHomePrimary = row[dictCounter].ToString();
													break;
												case "contacts.mobileHomeSecondary":
													p.contacts.mobileHomeSecondary = row[dictCounter].ToString();
													break;
												case "contacts.mobileWork":
													p.contacts.mobileWork = row[dictCounter].ToString();
													break;
												case "contacts.mobileWorkPrimary":
													p.contacts.mobileWorkPrimary = row[dictCounter].ToString();
													break;
												case "contacts.mobileWorkSecondary":
													p.contacts.mobileWorkSecondary = row[dictCounter].ToString();
													break;
												case "addresses.homePrimary.nonfieldedStreetAddress1":
													p.addresses["homePrimary"].nonfieldedStreetAddress1 = row[dictCounter].ToString();
													break;
												case "addresses.homePrimary.nonfieldedStreetAddress2":
													p.addresses["homePrimary"].nonfieldedStreetAddress2 = row[dictCounter].ToString();
													break;
												case "addresses.homePrimary.nonfieldedStreetAddress3":
													p.addresses["homePrimary"].nonfieldedStreetAddress3 = row[dictCounter].ToString();
													break;
												case "addresses.homePrimary.nonfieldedStreetAddress4":
													p.addresses["homePrimary"].nonfieldedStreetAddress4 = row[dictCounter].ToString();
													break;
												case "addresses.homePrimary.city":
													p.addresses["homePrimary"].city = row[dictCounter].ToString();
													break;
												case "addresses.homePrimary.statePr":
													p.addresses["homePrimary"].statePr = row[dictCounter].ToString();
													break;
												case "addresses.homePrimary.postcode":
													p.addresses["homePrimary"].postcode = row[dictCounter].ToString();
													break;
												case "addresses.mailingPrimary.nonfieldedStreetAddress1":
													p.addresses["mailingPrimary"].nonfieldedStreetAddress1 = row[dictCounter].ToString();
													break;
												case "addresses.mailingPrimary.nonfieldedStreetAddress2":
													p.addresses["mailingPrimary"].nonfieldedStreetAddress2 = row[dictCounter].ToString();
													break;
												case "addresses.mailingPrimary.nonfieldedStreetAddress3":
													p.addresses["mailingPrimary"].nonfieldedStreetAddress3 = row[dictCounter].ToString();
													break;
												case "addresses.mailingPrimary.nonfieldedStreetAddress4":
													p.addresses["mailingPrimary"].nonfieldedStreetAddress4 = row[dictCounter].ToString();
													break;
												case "addresses.mailingPrimary.city":
													p.addresses["mailingPrimary"].city = row[dictCounter].ToString();
													break;
												case "addresses.mailingPrimary.statePr":
													p.addresses["mailingPrimary"].statePr = row[dictCounter].ToString();
													break;
												case "addresses.mailingPrimary.postcode":
													p.addresses["mailingPrimary"].postcode = row[dictCounter].ToString();
													break;
												case "addresses.campusPrimary.nonfieldedStreetAddress1":
													p.addresses["campusPrimary"].nonfieldedStreetAddress1 = row[dictCounter].ToString();
													break;
												case "addresses.campusPrimary.nonfieldedStreetAddress2":
													p.addresses["campusPrimary"].nonfieldedStreetAddress2 = row[dictCounter].ToString();
													break;
												case "addresses.campusPrimary.nonfieldedStreetAddress3":
													p.addresses["campusPrimary"].nonfieldedStreetAddress3 = row[dictCounter].ToString();
													break;
												case "addresses.campusPrimary.nonfieldedStreetAddress4":
													p.addresses["campusPrimary"].nonfieldedStreetAddress4 = row[dictCounter].ToString();
													break;
												case "addresses.campusPrimary.city":
													p.addresses["campusPrimary"].city = row[dictCounter].ToString();
													break;
												case "addresses.campusPrimary.statePr":
													p.addresses["campusPrimary"].statePr = row[dictCounter].ToString();
													break;
												case "addresses.campusPrimary.postcode":
													p.addresses["campusPrimary"].postcode = row[dictCounter].ToString();
													break;
												case "addresses.permanentPrimary.nonfieldedStreetAddress1":
													p.addresses["permanentPrimary"].nonfieldedStreetAddress1 = row[dictCounter].ToString();
													break;
												case "addresses.permanentPrimary.nonfieldedStreetAddress2":
													p.addresses["permanentPrimary"].nonfieldedStreetAddress2 = row[dictCounter].ToString();
													break;
												case "addresses.permanentPrimary.nonfieldedStreetAddress3":
													p.addresses["permanentPrimary"].nonfieldedStreetAddress3 = row[dictCounter].ToString();
													break;
												case "addresses.permanentPrimary.nonfieldedStreetAddress4":
													p.addresses["permanentPrimary"].nonfieldedStreetAddress4 = row[dictCounter].ToString();
													break;
												case "addresses.permanentPrimary.city":
													p.addresses["permanentPrimary"].city = row[dictCounter].ToString();
													break;
												case "addresses.permanentPrimary.statePr":
													p.addresses["permanentPrimary"].statePr = row[dictCounter].ToString();
													break;
												case "addresses.permanentPrimary.postcode":
													p.addresses["permanentPrimary"].postcode = row[dictCounter].ToString();
													break;
												case "roles.enrollment.academicTitle":
													role.enrollment.academicTitle = row[dictCounter].ToString();
													break;
												case "roles.user.userId.userId":
													var ur = new Role();
													ur.userId.userId = row[dictCounter].ToString();
													p.roles["user"] = ur;
													break;

												//These are specific to our integration with Powerschool
												//They are Extensions.
												case "guardian1HomePhone":
													var guardian1HomePhone = new Extensions();
													guardian1HomePhone.name = "guardian1HomePhone";
													guardian1HomePhone.type = "String";
													guardian1HomePhone.value = row[dictCounter].ToString();
													p.extensions.Add(guardian1HomePhone); break;
												case "guardian2HomePhone":
													var guardian2HomePhone = new Extensions();
													guardian2HomePhone.name = "guardian2HomePhone";
													guardian2HomePhone.type = "String";
													guardian2HomePhone.value = row[dictCounter].ToString();
													p.extensions.Add(guardian2HomePhone); break;
												case "guardian1WorkPhone":
													var guardian1WorkPhone = new Extensions();
													guardian1WorkPhone.name = "guardian1WorkPhone";
													guardian1WorkPhone.type = "String";
													guardian1WorkPhone.value = row[dictCounter].ToString();
													p.extensions.Add(guardian1WorkPhone); break;
												case "guardian2WorkPhone":
													var guardian2WorkPhone = new Extensions();
													guardian2WorkPhone.name = "guardian2WorkPhone";
													guardian2WorkPhone.type = "String";
													guardian2WorkPhone.value = row[dictCounter].ToString();
													p.extensions.Add(guardian2WorkPhone); break;
												case "guardian1MobilePhone":
													var guardian1MobilePhone = new Extensions();
													guardian1MobilePhone.name = "guardian1MobilePhone";
													guardian1MobilePhone.type = "String";
													guardian1MobilePhone.value = row[dictCounter].ToString();
													p.extensions.Add(guardian1MobilePhone); break;
												case "guardian2MobilePhone":
													var guardian2MobilePhone = new Extensions();
													guardian2MobilePhone.name = "guardian2MobilePhone";
													guardian2MobilePhone.type = "String";
													guardian2MobilePhone.value = row[dictCounter].ToString();
													p.extensions.Add(guardian2MobilePhone); break;
												case "guardianEmail":
													var guardianEmail = new Extensions();
													guardianEmail.name = "guardianEmail";
													guardianEmail.type = "String";
													guardianEmail.value = row[dictCounter].ToString();
													p.extensions.Add(guardianEmail); break;


												default:
													if (column.ToString().Contains("extension"))
													{
														p.extensions.Add(createExtension(column.ToString(), row[dictCounter]));
													}
													break;
											}
										}
										toSend.Enqueue(p);
									}
									else if (request.requestTypeName == "course")
									{
										CourseSection c = new CourseSection();
										var dictCounter = -1;
										foreach (var column in headers)
										{
											dictCounter++;
											if (row[dictCounter].ToString() == "") { continue; }
											DateTime timeParser = new DateTime();
											switch (column.ToString())
											{
												case "sourcedId.sourcedId":
													c.sourcedId.sourcedId = row[dictCounter].ToString();
													break;
												case "sourcedId.refAgentInstanceId":
													c.sourcedId.refAgentInstanceId = row[dictCounter].ToString();
													break;
												case "title":
													c.title = row[dictCounter].ToString();
													break;
												case "label":
													c.label = row[dictCounter].ToString();
													break;
												case "defaltCredits":
													c.defaultCredits = row[dictCounter].ToString();
													break;
												case "maxNumberOfStudents":
													c.maxNumberOfStudents = Convert.ToInt32(row[dictCounter].ToString());
													break;
												case "location":
													c.location = row[dictCounter].ToString();
													break;
												case "catalogDescription.longDescription":
													c.catalogDescription.longDescription = row[dictCounter].ToString();
													break;
												case "catalogDescription.shortDescription":
													c.catalogDescription.shortDescription = row[dictCounter].ToString();
													break;
												case "timeFrame.begin":
													DateTime.TryParse(row[dictCounter].ToString(), out timeParser);
													c.timeFrame[0].begin = String.Format("{0:yyyy-MM-ddTHH:mm:sszzz}", timeParser);
													break;
												case "timeFrame.end":
													DateTime.TryParse(row[dictCounter].ToString(), out timeParser);
													c.timeFrame[0].end = String.Format("{0:yyyy-MM-ddTHH:mm:sszzz}", timeParser);
													break;
												case "academicSession":
													c.academicSession = row[dictCounter].ToString();
													break;
												case "status":
													c.status = row[dictCounter].ToString();
													break;
												default:
													if (column.ToString().Contains("extension"))
													{
														c.extensions.Add(createExtension(column.ToString(), row[dictCounter]));
													}
													break;
											}
										}
										toSend.Enqueue(c);
									}
									else if (request.requestTypeName.ToLower().Contains("membership"))
									{
										Membership m = new Membership();
										m.membershipType = "courseSection";
										m.member.role[0].roleType = "learner";
										var dictCounter = -1;

										foreach (var column in headers)
										{
											dictCounter++;
											if (row[dictCounter].ToString() == "") { continue; }
											DateTime timeParser = new DateTime();

											switch (column.ToString())
											{
												case "member.role.roleType":
													m.member.role[0].roleType = row[dictCounter].ToString();
													break;
												case "sourcedId.sourcedId":
													m.sourcedId.sourcedId = row[dictCounter].ToString();
													break;
												case "member.personSourcedId.sourcedId":
													m.member.personSourcedId.sourcedId = row[dictCounter].ToString();
													break;
												case "member.personSourcedId.refAgentInstanceId":
													m.member.personSourcedId.refAgentInstanceId = row[dictCounter].ToString();
													break;
												case "member.role.timeFrame.begin":
													DateTime.TryParse(row[dictCounter].ToString(), out timeParser);
													m.member.role[0].timeFrame.begin = String.Format("{0:yyyy-MM-ddTHH:mm:sszzz}", timeParser);
													break;
												case "member.role.timeFrame.end":
													DateTime.TryParse(row[dictCounter].ToString(), out timeParser);
													m.member.role[0].timeFrame.end = String.Format("{0:yyyy-MM-ddTHH:mm:sszzz}", timeParser);
													break;
												case "membership.member.role.status":
													m.member.role[0].status = row[dictCounter].ToString();
													break;
												case "collectionSourcedId.sourcedId":
													m.collectionSourcedId.sourcedId = row[dictCounter].ToString();
													break;
												case "collectionSourcedId.refAgentInstanceId":
													m.collectionSourcedId.refAgentInstanceId = row[dictCounter].ToString();
													break;
												default:
													if (column.ToString().Contains("extension"))
													{
														m.extensions.Add(createExtension(column.ToString(), row[dictCounter]));
													}
													break;
											}
										}

										toSend.Enqueue(m);
									}
									else if (request.requestTypeName == "coursetemplate")
									{
										CourseTemplate c = new CourseTemplate();
										var dictCounter = -1;
										foreach (var column in headers)
										{
											dictCounter++;
											if (row[dictCounter].ToString() == "") { continue; }
											switch (column.ToString())
											{
												case "sourcedId.sourcedId":
													if (row[dictCounter].GetType() == typeof(byte[]))
													{
														string convertedString = System.Text.Encoding.UTF8.GetString((byte[])row[dictCounter]);
														c.sourcedId.sourcedId = convertedString;
													}
													else
														c.sourcedId.sourcedId = row[dictCounter].ToString();
													break;
												case "sourcedId.refAgentInstanceId":
													c.sourcedId.refAgentInstanceId = row[dictCounter].ToString();
													break;
												case "status":
													c.status = row[dictCounter].ToString();
													break;
												case "label":
													c.label = row[dictCounter].ToString();
													break;
												case "title":
													c.title = row[dictCounter].ToString();
													break;
												case "defaultCredits":
													c.defaultCredits = row[dictCounter].ToString();
													break;
												case "courseNumber":
													c.courseNumber = row[dictCounter].ToString();
													break;
												case "listofTopics":
													c.listofTopics = row[dictCounter].ToString().Split(',').ToList();
													break;
												case "listofPrerequisites":
													c.listofPrerequisites = row[dictCounter].ToString().Split(',').ToList();
													break;
												case "org.orgName":
													c.org.orgName = row[dictCounter].ToString();
													break;
												case "org.orgUnit":
													c.org.orgUnit = row[dictCounter].ToString();
													break;
												case "org.type":
													c.org.type = row[dictCounter].ToString();
													break;
												case "org.id":
													c.org.id = row[dictCounter].ToString();
													break;
												default:
													if (column.ToString().Contains("extension"))
													{
														c.extensions.Add(createExtension(column.ToString(), row[dictCounter]));
													}
													break;
											}
										}

										toSend.Enqueue(c);
									}
									else if (request.requestTypeName == "group")
									{
										var dictCounter = -1;
										Group g = new Group();
										foreach (var column in headers)
										{
											dictCounter++;
											if (row[dictCounter].ToString() == "") { continue; }

											DateTime dateParser = new DateTime();
											switch (column.ToString())
											{
												case "sourcedId.refAgentInstanceId":
													g.sourcedId.refAgentInstanceId = row[dictCounter].ToString();
													break;
												case "sourcedId.sourcedId":
													g.sourcedId.sourcedId = row[dictCounter].ToString();
													break;
												case "groupType":
													g.groupType = row[dictCounter].ToString();
													break;
												case "email":
													g.email = row[dictCounter].ToString();
													break;
												case "url":
													g.url = row[dictCounter].ToString();
													break;
												case "timeFrame.begin":
													dateParser = (DateTime)row[dictCounter];
													g.timeFrame.begin = String.Format("{0:yyyy-MM-ddTHH:mm:sszzz}", dateParser);
													break;
												case "timeFrame.end":
													dateParser = (DateTime)row[dictCounter];
													g.timeFrame.end = String.Format("{0:yyyy-MM-ddTHH:mm:sszzz}", dateParser);
													break;
												case "relationship":
													g.relationship = row[dictCounter].ToString();
													break;
												case "description":
													g.description = row[dictCounter].ToString();
													break;
												case "dataSource":
													g.dataSource = row[dictCounter].ToString();
													break;
												default:
													if (column.ToString().Contains("extension"))
													{
														g.extensions.Add(createExtension(column.ToString(), row[dictCounter]));
													}
													break;
											}
										}

										toSend.Enqueue(g);
									}
									else
									{
										Dictionary<string, object> customResult = new Dictionary<string, object>();
										Dictionary<string, string> customSourcedID = new Dictionary<string, string>();
										var dictCounter = -1;
										foreach (var column in headers)
										{
											dictCounter++;
											if (row[dictCounter].ToString() == "") { continue; }
											if (column.ToString() == "sourcedId.sourcedId")
											{
												if (row[dictCounter].GetType() == typeof(byte[]))
												{
													string convertedString = System.Text.Encoding.UTF8.GetString((byte[])row[dictCounter]);
													customSourcedID["sourcedId"] = convertedString;
													customResult["sourcedId"] = customSourcedID;
												}
												else
												{
													customSourcedID["sourcedId"] = row[dictCounter].ToString();
													customResult["sourcedId"] = customSourcedID;
												}
											}
											else if (column.ToString() == "sourcedId.refAgentInstanceId")
											{
												customSourcedID["refAgentInstanceId"] = row[dictCounter].ToString();
											}
											else
											{
												//Write other fields into the object
												if (row[dictCounter].GetType() == typeof(DateTime))
												{
													DateTime dateParser = (DateTime)row[dictCounter];
													customResult[column.ToString()] = String.Format("{0:yyyy-MM-ddTHH:mm:sszzz}", dateParser);
												}
												else
													customResult[column.ToString()] = row[dictCounter].ToString();
											}
										}
										toSend.Enqueue(customResult);
									}
									resultsCounter++;
								}

								last = !enr.MoveNext(); //essentially, if our move next says we're on the last section, then last is true
								//Bulk insert 1000 at a time.
								if (runSuccessful && toSend.Count != 0) {
									pageCounter++;
									log.writeLog("url:" + request.returnUrl + " page:" + pageCounter + " resultID:" + request.resultID, false);
									string pageResult = buildResult(toSend, pageCounter, siteID, sharedSecret, last);
									runSuccessful = uploadJson(pageResult, request.resultID, siteID, sharedSecret, request.returnUrl);
									log.writeLog("finished upload", false);
									if (!runSuccessful) {
										log.writeLog("Page didn't upload correctly, stopping loop", false);
										break;
									}
								}
							} while (!last);
						}
					}
				}

				log.writeLog("Finished handling query", false);
				if (canImpersonate) impersonator.stopImpersonation();
			}
		}

		private Extensions createExtension(string name, object value) {
			var newExtension = new Extensions();
			newExtension.name = name.Split('.')[1];
			newExtension.value = value.ToString();
			//Typing heuristics:

			int intParser;
			decimal decParser;
			bool boolParser;
			DateTime dayParser;
			//Decimals and integers
			if (decimal.TryParse(newExtension.value, out decParser)) newExtension.type = "Decimal";
			//Datetimes
			else if (DateTime.TryParse(newExtension.value, out dayParser)) {
				newExtension.type = "DateTime";
				newExtension.value = String.Format("{0:yyyy-MM-ddTHH:mm:sszzz}", dayParser);
			}
			else if (int.TryParse(newExtension.value, out intParser)) newExtension.type = "Integer";
			//Booleans
			else if (bool.TryParse(newExtension.value, out boolParser)) newExtension.type = "Boolean";
			//Assume that if all tests fail we likely have a string
			else newExtension.type = "String";

			return newExtension;
		}


		private string buildResult(Queue<object> toSend, int pageNum, string key, string secret, bool last = false) {
			int pageSize = toSend.Count; //construct our JSON by using the results of our run query.
			List<object> bodyToPush = new List<object>();
			do {
				bodyToPush.Add(toSend.Dequeue());
			} while (toSend.Count > 0);

			Dictionary<string, object> resultToPush = new Dictionary<string, object>();
			resultToPush["metadata"] = new Dictionary<string, object>{
                        {"pageNumber", pageNum},
                        {"isLastPage", last},
                        {"pageSize", pageSize}
                    };

			resultToPush["body"] = bodyToPush;

			var jss = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
			string json = JsonConvert.SerializeObject(resultToPush,jss);
			return json;
		}

		private bool uploadJson(string result, string resultID, string key, string secret, string returnUrl) {
			//Upload our JSON to the specified URL.
			string url = returnUrl + string.Format("/v1/sis/external/integrationresult/{0}", resultID);

			bool success = false;
			int counter = 0;
			while (!success) {
				counter++;
				if (counter > 10) { break; } //stop after 10 failed attempts

				HttpWebResponse response = OAuth.uploadToUrl("POST", "HMAC-SHA1", url, key, secret, "", "", result);
				if (response == null) { break; }

				if (response.StatusCode == HttpStatusCode.Created) success = true;
				else if (response.StatusCode == (HttpStatusCode)429) //TOO MANY REQUESTS. Double wait for every failure on our end.
                {
					int sleepTime = Convert.ToInt32(Math.Pow(2, counter)) * 100;
					log.writeLog("Got 409: Sleep for " + sleepTime / 1000 + " sec before retry", false);
					Thread.Sleep(sleepTime);
				}
				else {
					log.writeLog("Response status code:" + response.StatusCode + " " + response.StatusDescription, false);
					response.Dispose();
					break;
				}
				if (success) response.Dispose();
			}
			return success;
		}

		private void checkTime_Elapsed(object sender, ElapsedEventArgs e) {
			//It is modulo 0 since it is half-way through the minute
			//Create the next time we will run as now + next minute, but make sure seconds ticked over to reset.
			var NextRunTime = new DateTime(DateTime.Now.AddMinutes(1).Year, DateTime.Now.AddMinutes(1).Month, DateTime.Now.AddMinutes(1).Day, DateTime.Now.AddMinutes(1).Hour, DateTime.Now.AddMinutes(1).Minute, 30);
			TimeSpan diff = NextRunTime - DateTime.Now;
			checkTime.Interval = diff.TotalMilliseconds;

			if (liveEnabled)
			{
				if (!ws.isRunning())
				{
					log.writeLog("Web server wasn't running. Restarting", false);
					ws.Run();
				}
			}
			try {
				//Check in
				log.writeLog("Checking in...", false);

				var setDict = new Dictionary<TimeSpan, HashSet<dataLinkDataSet.DataSetRow>>();
				lock (allDataLinkData) { // a check-in thread may be merging its updates into the settings

				//Look at each configuration, to see if it is time to run.
				foreach (dataLinkDataSet.ConfigurationRow c in allDataLinkData.Configuration) {
					//Look at all data sets for that configuration
					foreach (DataRow dataSet in allDataLinkData.DataSet.Select("configurationID=" + c.configurationID)) {
						//Look at all schedules for that data set
						var ds = (dataLinkDataSet.DataSetRow)dataSet;
						foreach (dataLinkDataSet.ScheduleRow s in allDataLinkData.Schedule.Select("dataSetID=" + ds.dataSetID)) {

							//We will always use the same tolerance -- 5 minutes to 0
							
							//Now, only match schedules that are for today.
							
							NextRunTime = DateTime.Today;
							if ((bool)s[NextRunTime.DayOfWeek.ToString()]) {
								TimeSpan time = s.timeToExecute;

								var tolerance = new TimeSpan(0, 5, 0);

								NextRunTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, DateTime.Now.Minute, 0);
								if ((time - NextRunTime.TimeOfDay) <= tolerance && (time - NextRunTime.TimeOfDay) >= TimeSpan.Zero) {
									if (!setDict.Keys.Contains(time)) setDict[time] = new HashSet<dataLinkDataSet.DataSetRow>();
									setDict[time].Add(ds);
								}
							}
						}
					}
				}

				if (setDict.Count != 0) {
					var nextSets = "";
					var removeTimeSpans = new List<TimeSpan>();
					foreach (KeyValuePair<TimeSpan, HashSet<dataLinkDataSet.DataSetRow>> kvp in setDict) {
						NextRunTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, DateTime.Now.Minute, 0);
						if (kvp.Key <= NextRunTime.TimeOfDay) {
							removeTimeSpans.Add(kvp.Key);
							//Now, maybe we found a dataset to run. It makes it to here, that means it is time to run this configuration
							foreach (var d in kvp.Value) {
								nextSets = nextSets + d.ConfigurationRow.name + ",";
								runDataSet(d);
							}
							log.writeLog("Time matched for the following configurations:" + nextSets.TrimEnd(','), EventLogEntryType.Information, false);
						}
					}
					foreach (var t in removeTimeSpans) setDict.Remove(t);
					if (nextSets == "") log.writeLog("Nothing to execute", EventLogEntryType.Information, false);
				} else log.writeLog("Nothing to execute", EventLogEntryType.Information, false);
				}
			} catch (Exception ex) {
				log.writeLog(ex.Message, false);
			}

			//Use a parallel thread for check in, since we want to get this done ASAP. It starts after the due data sets, so it waits for them
			Thread checkInThread = new Thread(checkIn);
			checkInThread.Start();

			if (checkToEnableLive() && !liveEnabled) {
				enableLive();
			}
			else if (!checkToEnableLive() && liveEnabled) {
				disableLive();
			}

			//hopefully stop bloating memory.
			GC.Collect();
		}

		private bool checkToEnableLive() {
			foreach (dataLinkDataSet.DataSourceRow ds in allDataLinkData.DataSource.Rows) {
				if (ds.liveEnabled) {
					return true;
				}
			}
			return false;
		}

		private void enableLive() {
			log.writeLog("Live is enabled. Starting HTTPS, firewall, etc", false);
			bool httpsSetup = false;
            liveEnabled = true;
			try {

				string ip = master.ipAddress;



				X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
				store.Open(OpenFlags.ReadWrite);
				X509Certificate2 generatedCert = CreateSelfSignedCertificate(ip, new TimeSpan(365 * 10, 0, 0, 0));
				store.Add(generatedCert);
				store.Close();

				string certHash = generatedCert.GetCertHashString();
				string param = @"http add sslcert ipport=0.0.0.0:8888 certhash="
							   + certHash + " appid={4ab86b0a-c53b-4b31-a32b-7b3a4a7ad356}";

				ProcessStartInfo psi = new ProcessStartInfo("netsh", param);
				psi.RedirectStandardOutput = true;
				psi.UseShellExecute = false;

				Process proc = new Process();
				proc.StartInfo = psi;
				proc.Start();

				//Print to log any messages from netsh 
				log.writeLog(proc.StandardOutput.ReadToEnd().Trim(), false);
				log.writeLog("Finished binding cert to port", false);
				httpsSetup = true;
			} catch (Exception ex) {
				log.writeLog(ex.Message, false);
				log.writeLog("Since we got an error setting up HTTPS, API will launch as HTTP instead", false);
			}

			try {
			if (findFirewallRuleStatus() == "DNE") {
				try {
					addFirewallRule();
					log.writeLog("Added firewall rule", false);
				} catch {
					log.writeLog("Error adding firewall rule", false);
				}
			}
			} catch (NotImplementedException) { // no COM (Windows firewall) under Mono
				log.writeLog("Error adding firewall rule", false);
			}

			string[] prefixes;
			if (httpsSetup) prefixes = new[] { "https://+:8888/apiv1/" };
			else prefixes = new[] { "http://+:8888/apiv1/" };
			ws = new WebServer(SendResponse, prefixes);

			ws.Run();
			log.writeLog("WebServer started", false);
		}

		private void disableLive() {
			log.writeLog("Stopping web server", false);
			ws.Stop();
			//Try removing the firewall rule
			try {
			if (findFirewallRuleStatus() != "DNE")
				removeFirewallRule();
			} catch (NotImplementedException) { // no COM (Windows firewall) under Mono
			}

			string param = @"http delete sslcert ipport=0.0.0.0:8888";
			ProcessStartInfo psi = new ProcessStartInfo("netsh", param);
			psi.RedirectStandardOutput = true;
			psi.UseShellExecute = false;
			psi.CreateNoWindow = true;

			Process proc = new Process();
			proc.StartInfo = psi;
			proc.Start();
			log.writeLog(proc.StandardOutput.ReadToEnd().Trim(), false);
            liveEnabled = false;
        }

		/// <summary> 
		/// Create the Self-Signed Certificate 
		/// </summary> 
		/// <param name="subjectName">Subject of the certificate, in theory each should be unique</param> 
		/// <param name="expirationLength">Length before the cert expires; required.</param> 
		/// <returns>An X509Certificate2 object that is stored on the specified machine as per storeLocation</returns> 
		public static X509Certificate2 CreateSelfSignedCertificate(string subjectName, TimeSpan expirationLength) {
			var dn = (CX500DistinguishedName) Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("884E2003-217D-11DA-B2A4-000E7BBB2B09")));
			var name = "CN=" + subjectName;

            //Also need to create subjects for each of the IP addresses we can be found: 
            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var ip in host.AddressList) {
				name = name + ", CN=" + ip.ToString();
			}

			//And localhost
			name = name + ", CN=localhost, CN=" + Dns.GetHostName();
			dn.Encode(name, X500NameFlags.XCN_CERT_NAME_STR_NONE);

			var key = (CX509PrivateKey) Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("884E200C-217D-11DA-B2A4-000E7BBB2B09")));
			key.ProviderName = "Microsoft Strong Cryptographic Provider";
			key.Length = 2048;
			key.KeySpec = X509KeySpec.XCN_AT_KEYEXCHANGE;
			key.KeyUsage = X509PrivateKeyUsageFlags.XCN_NCRYPT_ALLOW_DECRYPT_FLAG | X509PrivateKeyUsageFlags.XCN_NCRYPT_ALLOW_KEY_AGREEMENT_FLAG;
			key.MachineContext = true;
			key.ExportPolicy = X509PrivateKeyExportFlags.XCN_NCRYPT_ALLOW_PLAINTEXT_EXPORT_FLAG;
			key.Create(); //key.Create() creates files on disc!

			var hashobj = (CObjectId)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("884E2000-217D-11DA-B2A4-000E7BBB2B09")));
			hashobj.InitializeFromAlgorithmName(ObjectIdGroupId.XCN_CRYPT_HASH_ALG_OID_GROUP_ID, ObjectIdPublicKeyFlags.XCN_CRYPT_OID_INFO_PUBKEY_ANY, AlgorithmFlags.AlgorithmFlagsNone, "SHA512");

			var certificate = (CX509CertificateRequestCertificate)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("884E2043-217D-11DA-B2A4-000E7BBB2B09")));
			certificate.InitializeFromPrivateKey(X509CertificateEnrollmentContext.ContextMachine, key, "");
			certificate.Subject = dn;
			certificate.Issuer = dn;
			certificate.NotBefore = DateTime.Now.Date;
			certificate.NotAfter = certificate.NotBefore + expirationLength;
			certificate.HashAlgorithm = hashobj;
			certificate.Encode();

			var enrollment = (CX509Enrollment)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("884E2046-217D-11DA-B2A4-000E7BBB2B09")));
			enrollment.InitializeFromRequest(certificate);
			enrollment.CertificateFriendlyName = "DataLink API"; //Display name 
			string csr = enrollment.CreateRequest(EncodingType.XCN_CRYPT_STRING_BASE64);
			enrollment.InstallResponse(
				InstallResponseRestrictionFlags.AllowUntrustedCertificate,
				csr,
				EncodingType.XCN_CRYPT_STRING_BASE64,
				"");

			var base64encoded = enrollment.CreatePFX("", PFXExportOptions.PFXExportChainWithRoot, EncodingType.XCN_CRYPT_STRING_BASE64);
			return new X509Certificate2(
				Convert.FromBase64String(base64encoded), "",
				X509KeyStorageFlags.MachineKeySet |
				X509KeyStorageFlags.Exportable |
				X509KeyStorageFlags.PersistKeySet);
		}

		/// <summary>
		///     Private helper for running a dataset
		/// </summary>
		/// <param name="dataSet">The dataset to run.</param>
		private void runDataSet(dataLinkDataSet.DataSetRow dataSet) {
			try {
				lock (allDataLinkData) { // the check-in thread enumerates and replaces the list of runs and merges into the settings
				var runningSet = new RunningDataSet(dataSet, allDataLinkData, GalneVelEventLog, master, getDataSourceDict(dataSet.ConfigurationRow.dataSourceID));
				var runSetThread = new Thread(runningSet.runDataSet);
				runSetThread.Start();
				runningDataSets.Add(runningSet);
				}
			} catch (Exception ex) {
				log.writeLog("(" + dataSet.ConfigurationRow.name + ") (DS:" + dataSet.name + " Thread crashed with exception " + ex, EventLogEntryType.Error, false);
			}
		}

		//Reads our old proxy/ds dictionaries and converts them into new format.
		public void loadDataSetDict() {
			if (File.Exists(@"C:\ProgramData\LordeRix\DS.bin")) {

				//Get our old DS dictionary first
				var dsDict = new Dictionary<string, Dictionary<string, string>>();
				Stream openFileStream = File.Open(@"C:\ProgramData\LordeRix\DS.bin", FileMode.Open);
				try {
					var deserializer = new BinaryFormatter();
					dsDict = (Dictionary<string, Dictionary<string, string>>)deserializer.Deserialize(openFileStream);
					log.writeLog("Successfully loaded old DataSource dictionary", false);
				} catch (Exception ex) {
					log.writeLog("Error getting DataSource dictionary: " + ex.Message, false);
					return; // if we can't load either dictionary there is nothing we can do anyway. So, exit.
				}

				openFileStream.Close();

				//Now delete our old DS dictionary since we don't need it anymore
				File.Delete(@"C:\ProgramData\LordeRix\DS.bin");
				log.writeLog("Deleted old DataSource dictionary file.", false);

				//Alright, now load our new dictionary into the database
				foreach (var ds in dsDict) {
					//If we find the proper data source ID, do a lookup to see if there are any options already. 
					dataLinkDataSet.DataSourceRow thisDS = null;
					//Search for our specific row
					DataRow[] rows = allDataLinkData.DataSource.Select("name='" + (ds.Key ?? "").Replace("'", "''") + "'");
					for (int i = 0; i < rows.Length; i++) {
						thisDS = (dataLinkDataSet.DataSourceRow)rows[i];
						break;
					}

					//go for all values of that KVP
					foreach (var KVP in ds.Value) {
						var newOption = allDataLinkData.DataSourceOption.NewDataSourceOptionRow();
						newOption.name = KVP.Key;
						newOption.value = KVP.Value;
						newOption.DataSourceRow = thisDS;
						allDataLinkData.DataSourceOption.AddDataSourceOptionRow(newOption);
					}
				}
				//Save all values above
				allDataLinkData = master.saveData(allDataLinkData, new Dictionary<string, List<int>>() { {"configIDs",new List<int>() }, {"dataSourceIDs",new List<int>() }, {"dataSetIDs",new List<int>() }, {"uploadSettingIDs",new List<int>() }, {"alarmEmailIDs",new List<int>() }, {"dataSetCustomQueryListIDs",new List<int>() }, {"customerQueryIDs",new List<int>() }, {"dataSetFileIDs",new List<int>() }, {"scheduleIDs",new List<int>() } });
				log.writeLog("Old DataSource dictionary file data is now successfully saved in DLMaster.", false);
			}
			
		}

		/// <summary>
		///     Private helper for getting a dictionary based on a data source id.
		/// </summary>
		/// <param name="dsID">The id of the data source to get the dictionary for.</param>
		/// <returns>The dictionary that represents the data source.</returns>
		private Dictionary<string, string> getDataSourceDict(int dsID) {
			var dsDict = new Dictionary<string, string>();
			//Add in options
			foreach (DataRow option in allDataLinkData.DataSourceOption.Select("dataSourceID=" + dsID)) {
				dataLinkDataSet.DataSourceOptionRow optionRow = (dataLinkDataSet.DataSourceOptionRow)option;
				dsDict[optionRow.name] = optionRow.value;
			}
			return dsDict;
		}

		public string SendResponse(HttpListenerRequest request) {
			var responseString = "";
			var dsID = "";
			var liveDataType = 0;
			//Check to make sure we are only accepting POST requests. All other reqeusts will get a response that says "Yes I saw what you did."
			DataLinkLogger logWr = new DataLinkLogger("");
			try
			{
				if (request.HttpMethod == "POST")
				{
					//We need to figure out:
					//1. Which data source the request is for
					//2. The type of query they want executed (get enrolled students, get assignments, etc).

					var sw = Stopwatch.StartNew();
					//Read our JSON from the HTTP post
					string jsonString;
					using (Stream body = request.InputStream) // here we have data
					{
						using (var reader = new StreamReader(body, request.ContentEncoding)) {
							jsonString = reader.ReadToEnd();
						}
					}

					//Serializer:

					var serializer = new JavaScriptSerializer();
					LiveRequestJSON liveRequest = (LiveRequestJSON)serializer.Deserialize(jsonString, typeof(LiveRequestJSON));

					dsID = liveRequest.dataSourceID.ToString();
					liveDataType = liveRequest.liveDataType;
					var varmap = liveRequest.varmap;

					//Build our list of possible live queries -- PER DataSource!
					var thisDs = allDataLinkData.DataSource.FindBydataSourceID(Convert.ToInt32(dsID));
					if (thisDs == null) {
						logWr.writeLog("Couldn't find a valid data source for a live request", false);
						return responseString;
					}
					var liveQueries = thisDs.SoftwareRow.GetLiveStandardQueriesRows();
					var finalQuery = "";
					//First see if there is a user specified query
					foreach (DataRow ul in allDataLinkData.LiveUserQueries.Select("dataSourceID=" + dsID)) {
						dataLinkDataSet.LiveUserQueriesRow userLiveQuery = (dataLinkDataSet.LiveUserQueriesRow)ul;
						//If there is, we choose it over the standard one, which will only be searched first we don't yet have an accurate query from the user.
						if (userLiveQuery.liveDataTypeID == liveDataType) {
							finalQuery = userLiveQuery.query;
						}
					}
					//Otherwise, do a search for a standard query that matches the live data type
					if (finalQuery == "") {
						foreach (dataLinkDataSet.LiveStandardQueriesRow q in liveQueries) {
							if (q.liveDataTypeID == liveDataType) {
								finalQuery = q.query;
							}
						}
					}

					if (finalQuery == "")
						logWr.writeLog("Couldn't find a valid live query to fullfill request.", false);

					//Now we have our query. we just need to replace the variables. A database takes each value as a parameter where its
					//placeholder stands alone or is the whole of a quoted string; elsewhere the value goes into the text.
					var queryExecuter = QueryExecuter.getQueryExecuter(getDataSourceDict(thisDs.dataSourceID), thisDs.SoftwareRow.name, thisDs.SoftwareRow.dbType, false, thisDs.useODBC);
					var odbcExecuter = queryExecuter as ODBCQueryExecuter;
					if (odbcExecuter != null)
						finalQuery = System.Text.RegularExpressions.Regex.Replace(finalQuery, @"'\{(\w+)\}'|'(?:[^']|'')*'|\{(\w+)\}", m => {
							string name = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
							if (name == "" || !varmap.ContainsKey(name)) return m.Value;
							odbcExecuter.parameters.Add(varmap[name] ?? "");
							return "?";
						});
					foreach (KeyValuePair<string, string> v in varmap) {
						string thisVar = "{" + v.Key + "}"; //Placeholders are always in brackets {}
						finalQuery = finalQuery.Replace(thisVar, (v.Value ?? "").Replace("'", "''"));
					}

					//We will log the data and return what we get from the DB. If the query failed to execute the response will indicate that.
					var results = queryExecuter.executeQuery(finalQuery, false);
					logWr.writeLog(finalQuery, false);
					//Well... that was easy!
					//Now, we send it back as JSON to the client. A custom script should parse it, clean it, and other business logic should happen.
					List<Object> resultList = new List<object>();
					foreach (List<Object> section in results) {
						foreach (Object row in section) {
							resultList.Add(row);
						}
					}

					if (results == null) {
						responseString = "There was an error executing the live query:";
					}

					//If we get nothing, -.1 will be less than 0 so we just set it back to 0 -- in other words, results.count -= 1 only if its bigger than 0
					var resultCount = resultList.Count - 1;
					if (resultCount < 0)
						resultCount = 0;
					logWr.writeLog("Live query handled, and got " + resultCount + " results.", false);

					//Now serialize our response back into JSON so it can be read by the client.
					//Responses need to be customized on the client side, and there is no good general response format since data types and column names differ.
					//naive implementation: dump the result object into string.
					foreach (var o in resultList) {
						//What happens here is, we dump the result into the string and send that back. However, the result is serialized into a JSON, which luckily is supported out of the box by C#!
						var json = JsonConvert.SerializeObject(o);
						logWr.writeLog("JSON: " + json, false);
					}

					//Instead of sending the headers back, dump them into the results above. I know it doesn't make sense but it simplifies things. We give the full object documentation on the website for the response. 
					var resultObjects = resultsToObjects(resultList);

					//We have it there twice. Serialize the object above, dump it into a JSON and send that back.
					responseString = serializer.Serialize(resultObjects); //All results in Nullable Objects. 

					//And yes. We need to make a whole new object out of it, since I don't know what the headers will be...
					sw.Stop();
					logWr.writeLog("Handling live query took:" + sw.ElapsedMilliseconds + " milliseconds", false);
				}
				else if (request.HttpMethod == "GET") {
					return "Yes, I saw what you did there";
				}
			}
			catch (Exception ex) {
				//This means we got an error serializing the request. Send a response back describing what we have or haven't done.
				//It says sorry, but basically the query failed to run. If it was a list of returned column headers we would just get an empty list and we would be fine, so above is change to only return if the query is NULL.
				responseString = responseString + " There was an error handling this live request: " + ex.Message;
				logWr.writeLog("exception: " + responseString, false);
			}

			return responseString;
		}

		public List<object> resultsToObjects(List<object> results) {
			var resultObjects = new List<object>();
			var headers = (object[])results[0]; //for some reason, we need to serialize the first result
			foreach (var row in results.Skip(1)) {
				//convert into a dictionary
				var rowDict = new Dictionary<string, string>();
				foreach (var o in headers) {
					var location = Array.IndexOf(headers, o);
					rowDict[o.ToString()] = Convert.ToString(((object[])row)[location]); //a null value (from a web API) is ""
				}
				resultObjects.Add(rowDict);
			}
			return resultObjects;
		}
	}
}
