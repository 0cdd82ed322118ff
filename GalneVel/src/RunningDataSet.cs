using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using Amazon.S3;
using Amazon.S3.Model;
using DataLinkSharedClasses;

namespace GalneVel {
	/// <summary>
	///     One run of a data set: its queries are exported through its data source's executer into the folder of
	///     its configuration and data set, and its files (and the files of its folders) are added there. What it reads
	///     of the settings it takes when it is made: a check-in may replace the settings' rows while it runs.
	/// </summary>
	public class RunningDataSet {
		private readonly string configurationName, runAsUser, runAsPass, runAsDomain, dataSetName, dataSourceName, fileNameFormat;
		private readonly string softwareName, softwareDbType; // null for a data source without software
		private readonly bool useODBC;
		private readonly List<KeyValuePair<string, string>> queries;
		private readonly List<string> files = new List<string>();
		private readonly string uploadUrl, uploadLogin, uploadPassword; // null when the upload setting has no credentials
		private readonly MasterCommunicator master;
		private readonly Dictionary<string, string> dataSourceDict;
		private readonly DataLinkLogger log;

		/// <summary>
		///     True once the run has ended, whether it worked or not.
		/// </summary>
		public bool isFinished { get; private set; }

		public RunningDataSet(dataLinkDataSet.DataSetRow dataSet, dataLinkDataSet allData, EventLog eventLog, MasterCommunicator master, Dictionary<string, string> dataSourceDict) {
			this.master = master;
			this.dataSourceDict = dataSourceDict;
			// Data sets run side by side, and DataTable.Select is not safe on several threads at once.
			lock (allData) {
				var configuration = dataSet.ConfigurationRow;
				configurationName = configuration.name;
				runAsUser = configuration.runAsUser;
				runAsPass = configuration.runAsPass;
				runAsDomain = configuration.runAsDomain;
				dataSetName = dataSet.name;
				var dataSource = allData.DataSource.FindBydataSourceID(configuration.dataSourceID);
				dataSourceName = dataSource.name;
				useODBC = dataSource.useODBC;
				var software = dataSource.SoftwareRow;
				softwareName = software?.name;
				softwareDbType = software?.dbType;
				queries = getQueries(allData, dataSet, dataSource);
				foreach (DataRow row in allData.File.Select("dataSetID=" + dataSet.dataSetID))
					files.Add(((dataLinkDataSet.FileRow) row).dataPath);
				var uploadSetting = (dataLinkDataSet.UploadSettingRow) allData.UploadSetting.Select("uploadSettingID=" + configuration.uploadSettingID).FirstOrDefault();
				fileNameFormat = uploadSetting == null || uploadSetting.IsNull("fileNameFormat") ? Constants.FileNameFormatDefault : uploadSetting.fileNameFormat;
				var credentials = uploadSetting == null ? null : (dataLinkDataSet.CredentialsRow) allData.Credentials.Select("credentialID=" + uploadSetting.credentialID).FirstOrDefault();
				if (credentials != null) {
					uploadUrl = credentials.url;
					uploadLogin = credentials.login;
					uploadPassword = credentials.password;
				}
			}
			log = new DataLinkLogger(configurationName, eventLog);
		}

		public void runDataSet() {
			bool canImpersonate = false;
			WindowsImpersonator impersonator = null;
			try {
				if (runAsUser != "" && runAsPass != "") {
					impersonator = new WindowsImpersonator(runAsUser, runAsPass, runAsDomain);
					if (impersonator.Impersonate()) {
						canImpersonate = true;
						log.writeLog(" Running as user: " + WindowsIdentity.GetCurrent().Name, EventLogEntryType.Information, false);
					} else {
						log.writeLog(" Could not run as user " + runAsUser + ". Reverting to default user.", EventLogEntryType.Information, false);
					}
				} else
					log.writeLog("Running as: " + WindowsIdentity.GetCurrent().Name, EventLogEntryType.Information, false);

				log.writeLog("Running data set " + dataSetName, EventLogEntryType.Information, false);
				string folder = Path.Combine(Constants.baseSavePath, configurationName, dataSetName);
				Directory.CreateDirectory(folder);
				foreach (string oldFile in Directory.GetFiles(folder))
					File.Delete(oldFile);

				if (queries.Count > 0) {
					QueryExecuter queryExecuter = null;
					if (softwareName != null)
						queryExecuter = QueryExecuter.getQueryExecuter(dataSourceDict, softwareName, softwareDbType, false, useODBC);
					if (queryExecuter == null) {
						log.writeLog("No query executer for the data source " + dataSourceName + "; its queries are not run.", EventLogEntryType.Error, false);
					} else {
						foreach (var query in queries) {
							log.writeLog("Running query " + query.Key, false);
							string result = queryExecuter.executeQueryAndCreateFile(query.Key, query.Value, Path.Combine(folder, outputFileName(query.Key, fileNameFormat)));
							log.writeLog("Query " + query.Key + " finished: " + result, false);
						}
					}
				}

				foreach (string dataPath in files) {
					if (Directory.Exists(dataPath)) {
						foreach (string folderFile in Directory.GetFiles(dataPath))
							File.Copy(folderFile, Path.Combine(folder, Path.GetFileName(folderFile)), true);
					} else if (File.Exists(dataPath)) {
						File.Copy(dataPath, Path.Combine(folder, Path.GetFileName(dataPath)), true);
					} else {
						log.writeLog("File or folder not found: " + dataPath, EventLogEntryType.Warning, false);
					}
				}

				deliver(folder);

				log.writeLog("Finished data set " + dataSetName, EventLogEntryType.Information, false);
			} catch (Exception ex) {
				log.writeLog("Data set " + dataSetName + " failed: " + ex, EventLogEntryType.Error, false);
			} finally {
				if (canImpersonate) impersonator.stopImpersonation();
				isFinished = true;
			}
		}

		/// <summary>
		///     Delivers the files of the run's folder per the configuration's upload setting: an s3://region/bucket/folder
		///     url gets each file in that bucket and folder, with the credentials' login and password as access key and
		///     secret; any other url leaves them in the folder.
		/// </summary>
		private void deliver(string folder) {
			if (uploadUrl == null || uploadUrl == "" || !S3LocationInfo.IsS3Url(uploadUrl)) {
				log.writeLog("The upload setting is not an S3 location; the files stay in " + folder, EventLogEntryType.Information, false);
				return;
			}
			var location = new S3LocationInfo(uploadUrl);
			using (var client = new AmazonS3Client(uploadLogin, uploadPassword, location.Region)) {
				foreach (string file in Directory.GetFiles(folder)) {
					string key = location.Folder == null ? Path.GetFileName(file) : location.Folder + "/" + Path.GetFileName(file);
					try {
						client.PutObject(new PutObjectRequest { BucketName = location.Bucket, Key = key, FilePath = file });
						log.writeLog("Uploaded " + Path.GetFileName(file) + " to " + uploadUrl, false);
					} catch (Exception ex) {
						log.writeLog("Upload of " + Path.GetFileName(file) + " failed: " + ex.Message, EventLogEntryType.Error, false);
					}
				}
			}
		}

		/// <summary>
		///     The queries (name, SQL) the data set runs: none for a files-only data source (software -1); for class
		///     -1 the queries picked in its DataSetQueryList, for the "all" class every query of the data source's
		///     software, for another class that class's queries of the software; then the data set's own queries.
		/// </summary>
		private static List<KeyValuePair<string, string>> getQueries(dataLinkDataSet allData, dataLinkDataSet.DataSetRow dataSet, dataLinkDataSet.DataSourceRow dataSource) {
			var queries = new List<KeyValuePair<string, string>>();
			if (dataSource.softwareID == -1)
				return queries;

			if (dataSet.queryClassID == Constants.customQueryClassID) {
				foreach (DataRow row in allData.DataSetQueryList.Select("dataSetID=" + dataSet.dataSetID)) {
					var query = ((dataLinkDataSet.DataSetQueryListRow) row).QueryRow;
					if (query != null)
						queries.Add(new KeyValuePair<string, string>(query.name, query.value));
				}
			} else {
				string filter = "softwareID=" + dataSource.softwareID;
				if (dataSet.queryClassID != Constants.allQueryClassID)
					filter += " AND queryClassID=" + dataSet.queryClassID;
				foreach (DataRow row in allData.Query.Select(filter)) {
					var query = (dataLinkDataSet.QueryRow) row;
					queries.Add(new KeyValuePair<string, string>(query.name, query.value));
				}
			}

			foreach (DataRow row in allData.CustomerQuery.Select("dataSetID=" + dataSet.dataSetID)) {
				var query = (dataLinkDataSet.CustomerQueryRow) row;
				queries.Add(new KeyValuePair<string, string>(query.name, query.value));
			}
			return queries;
		}

		/// <summary>
		///     The export file of a query: the query's name by default; configuration, data set and query names
		///     joined by the delimiter when delimited.
		/// </summary>
		private string outputFileName(string queryName, string format) {
			if (format == Constants.FileNameFormatDelimited)
				return string.Join(Constants.FileNameDelimiter, configurationName, dataSetName, queryName) + ".csv";
			return queryName + ".csv";
		}
	}
}
