using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using DataLinkSharedClasses;

namespace GalneVel {
	/// <summary>
	///     One run of a data set: its queries are exported through its data source's executer into the folder of
	///     its configuration and data set, and its files (and the files of its folders) are added there.
	/// </summary>
	public class RunningDataSet {
		private readonly dataLinkDataSet.DataSetRow dataSet;
		private readonly dataLinkDataSet.ConfigurationRow configuration;
		private readonly dataLinkDataSet allData;
		private readonly MasterCommunicator master;
		private readonly Dictionary<string, string> dataSourceDict;
		private readonly DataLinkLogger log;

		/// <summary>
		///     True once the run has ended, whether it worked or not.
		/// </summary>
		public bool isFinished { get; private set; }

		public RunningDataSet(dataLinkDataSet.DataSetRow dataSet, dataLinkDataSet allData, EventLog eventLog, MasterCommunicator master, Dictionary<string, string> dataSourceDict) {
			this.dataSet = dataSet;
			configuration = dataSet.ConfigurationRow;
			this.allData = allData;
			this.master = master;
			this.dataSourceDict = dataSourceDict;
			log = new DataLinkLogger(configuration.name, eventLog);
		}

		public void runDataSet() {
			bool canImpersonate = false;
			WindowsImpersonator impersonator = null;
			try {
				if (configuration.runAsUser != "" && configuration.runAsPass != "") {
					impersonator = new WindowsImpersonator(configuration.runAsUser, configuration.runAsPass, configuration.runAsDomain);
					if (impersonator.Impersonate()) {
						canImpersonate = true;
						log.writeLog(" Running as user: " + WindowsIdentity.GetCurrent().Name, EventLogEntryType.Information, false);
					} else {
						log.writeLog(" Could not run as user " + configuration.runAsUser + ". Reverting to default user.", EventLogEntryType.Information, false);
					}
				} else
					log.writeLog("Running as: " + WindowsIdentity.GetCurrent().Name, EventLogEntryType.Information, false);

				log.writeLog("Running data set " + dataSet.name, EventLogEntryType.Information, false);
				string folder = Path.Combine(Constants.baseSavePath, configuration.name, dataSet.name);
				Directory.CreateDirectory(folder);
				foreach (string oldFile in Directory.GetFiles(folder))
					File.Delete(oldFile);

				dataLinkDataSet.DataSourceRow dataSource;
				dataLinkDataSet.SoftwareRow software;
				List<KeyValuePair<string, string>> queries;
				string fileNameFormat;
				var files = new List<string>();
				// Data sets run side by side, and DataTable.Select is not safe on several threads at once.
				lock (allData) {
					dataSource = allData.DataSource.FindBydataSourceID(configuration.dataSourceID);
					software = dataSource.SoftwareRow;
					queries = getQueries(dataSource);
					fileNameFormat = getFileNameFormat();
					foreach (DataRow row in allData.File.Select("dataSetID=" + dataSet.dataSetID))
						files.Add(((dataLinkDataSet.FileRow) row).dataPath);
				}
				if (queries.Count > 0) {
					QueryExecuter queryExecuter = null;
					if (software != null)
						queryExecuter = QueryExecuter.getQueryExecuter(dataSourceDict, software.name, software.dbType, false, dataSource.useODBC);
					if (queryExecuter == null) {
						log.writeLog("No query executer for the data source " + dataSource.name + "; its queries are not run.", EventLogEntryType.Error, false);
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

				// The folder now holds everything this run sends; its delivery per the upload setting goes here.

				log.writeLog("Finished data set " + dataSet.name, EventLogEntryType.Information, false);
			} catch (Exception ex) {
				log.writeLog("Data set " + dataSet.name + " failed: " + ex, EventLogEntryType.Error, false);
			} finally {
				if (canImpersonate) impersonator.stopImpersonation();
				isFinished = true;
			}
		}

		/// <summary>
		///     The queries (name, SQL) the data set runs: none for a files-only data source (software -1); for class
		///     -1 the queries picked in its DataSetQueryList, for the "all" class every query of the data source's
		///     software, for another class that class's queries of the software; then the data set's own queries.
		/// </summary>
		private List<KeyValuePair<string, string>> getQueries(dataLinkDataSet.DataSourceRow dataSource) {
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
		///     The file name format of the configuration's upload setting (the default one when it has none).
		/// </summary>
		private string getFileNameFormat() {
			string format = Constants.FileNameFormatDefault;
			foreach (DataRow row in allData.UploadSetting.Select("uploadSettingID=" + configuration.uploadSettingID)) {
				if (!row.IsNull("fileNameFormat"))
					format = ((dataLinkDataSet.UploadSettingRow) row).fileNameFormat;
			}
			return format;
		}

		/// <summary>
		///     The export file of a query: the query's name by default; configuration, data set and query names
		///     joined by the delimiter when delimited.
		/// </summary>
		private string outputFileName(string queryName, string format) {
			if (format == Constants.FileNameFormatDelimited)
				return string.Join(Constants.FileNameDelimiter, configuration.name, dataSet.name, queryName) + ".csv";
			return queryName + ".csv";
		}
	}
}
