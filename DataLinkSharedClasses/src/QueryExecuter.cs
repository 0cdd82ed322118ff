using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
namespace DataLinkSharedClasses
{
    /// <summary>
    /// The base of every executer: one per SIS or database kind. The service gets them only from
    /// getQueryExecuter.
    /// </summary>
    [Serializable]
    public abstract class QueryExecuter
    {
        /// <summary>
        /// Set before the subclass constructor runs, so constructors may log.
        /// </summary>
        public DataLinkLogger log = new DataLinkLogger();
        public bool passedTest = false;

        public abstract void testConnection();
        public abstract IEnumerable<Object> executeQuery(string query, bool sisCentral = false);
        public abstract string executeQueryAndCreateFile(string name, string value, string outputFileName);
        public virtual void openConnection() { }
        public virtual void closeConnection() { }

        /// <summary>
        /// Writes rows (each an object[]: the header row first, then the data rows) to a
        /// comma-separated file. The first write of an export (append false) replaces the file,
        /// later ones add to it. Returns the name of the file written.
        /// </summary>
        protected string createFile(string outputFileName, List<object> rows, bool append)
        {
            using (StreamWriter writer = new StreamWriter(outputFileName, append))
            {
                foreach (object[] row in rows)
                {
                    writer.Write(string.Join(",", row.Select(csvField)) + "\r\n");
                }
            }
            return outputFileName;
        }

        private static string csvField(object value)
        {
            string text = Convert.ToString(value);
            if (text.IndexOfAny(new char[] { ',', '"', '\r', '\n' }) >= 0)
                text = "\"" + text.Replace("\"", "\"\"") + "\"";
            return text;
        }

        /// <summary>
        /// null when the text is not JSON of that shape.
        /// </summary>
        public static T deserializeJson<T>(string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (Exception)
            {
                return default(T);
            }
        }

        /// <summary>
        /// The options are keyed by the labels of the dbType (ODBC's labels when useODBC) and are
        /// handed to the executer's constructor in label order, an absent one as "". A dbType with
        /// no executer class gets null.
        /// </summary>
        public static QueryExecuter getQueryExecuter(Dictionary<string, string> options, string softwareName, string dbType, bool testMode, bool useODBC)
        {
            if (useODBC)
                dbType = "ODBC";
            List<string> labels;
            if (dbType == null || !Constants.dbTypeLabels.TryGetValue(dbType, out labels))
                return null;
            string[] o = labels.Select(label => options.ContainsKey(label) ? options[label] : "").ToArray();
            switch (dbType)
            {
                case "ODBC": return new ODBCQueryExecuter(o[0], o[1], o[2], testMode);
                case "Oracle": return new OracleQueryExecuter(o[0], o[1], o[2], o[3], o[4], testMode, o[5]);
                case "SQLAnywhere": return new SQLAnywhereQueryExecuter(o[0], o[1], o[2], o[3], o[4], testMode, o[5]);
                case "Access": return new AccessQueryExecuter(o[0], o[1], o[2], o[3]);
                case "OneRoster": return new OneRosterExecuter(o[0], o[1], o[2]);
                case "Learn": return new LearnQueryExecuter(o[0], o[1], o[2]);
                case "eSchoolData": return new eSchoolDataQueryExecuter(o[0], o[1], o[2]);
                case "eSchoolPlus-API": return new eSchoolPlusQueryExecuter(o[0], o[1], o[2]);
                case "Illuminate": return new IlluminateQueryExecutor(o[0], o[1], o[2], o[3], o[4], o[5]);
                case "InformationNow-API": return new InformationNowQueryExecuter(o[0], o[1], o[2]);
                case "VendorLink": return new VendorLinkAPIExecuter(o[0], o[1], o[2], o[3]);
                case "Ed-Fi": return new EdFiQueryExecuter(o[0], o[1], o[2]);
                default: return null;
            }
        }
    }
}
