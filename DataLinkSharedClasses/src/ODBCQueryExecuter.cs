/*
 * Runs queries through an ODBC data source name, either streaming rows back to the caller in pages
 * or writing them to an output file in batches. The constructor builds the connection string once.
 * executeQuery and executeQueryAndCreateFile each open the shared connection, run their command
 * with the stored timeout and close it again, so calls on one instance must not overlap while the
 * connection is open. Only executeQuery binds the parameters list.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Data.SqlClient;
namespace DataLinkSharedClasses
{
    [Serializable]
    public class ODBCQueryExecuter : QueryExecuter
    {
        private OdbcConnection connection;
        private OdbcCommand command;
        private int timeout;
        // Values for the query's ? markers, in their order.
        public List<string> parameters = new List<string>();
        /// <summary>
        /// queryTimeout becomes the command timeout in seconds. Uid and Pwd are added separately,
        /// and Trusted_Connection=yes is added only when both are empty, so user "a" with pass ""
        /// gives DSN=name;Uid=a.
        /// </summary>
        public ODBCQueryExecuter(string odbcName, string user, string pass, bool testmode, int queryTimeout = 3000)
        {
            string connectionString = "DSN=" + odbcName;
            timeout = queryTimeout;
            if (user != "")
            {
                connectionString = connectionString + ";Uid=" + user;
            }
            if (pass != "")
            {
                connectionString = connectionString + ";Pwd=" + pass;
            }
            if (user == "" && pass == "")
            {
                connectionString += ";Trusted_Connection=yes";
            }
            connection = new OdbcConnection(connectionString);
        }
        /// <summary>
        /// On success it logs and sets passedTest; on failure it only logs, leaving passedTest
        /// unchanged.
        /// </summary>
        public override void testConnection()
        {
            try
            {
                connection.Open();
                connection.Close();
                log.writeLog("Success");
                passedTest = true;
            }
            catch (Exception ex)
            {
                log.writeLog("Failed with the following error: \n" + ex.Message);
            }
        }
        public override void openConnection() { connection.Open(); }
        public override void closeConnection() { connection.Close(); }
        /// <summary>
        /// Runs lazily: nothing opens until the caller starts enumerating. The finally block closes
        /// the connection when enumeration finishes or the enumerator is disposed, for example when
        /// a foreach is left early.
        /// </summary>
        public override IEnumerable<Object> executeQuery(string query, bool sisC = false)
        {
            List<object> results = new List<object>();

            // Closed rather than disposed at the end, so the same executer can run the next query.
            try
            {
                connection.Open();
                command = new OdbcCommand(query, connection);
                // Parameters are added unnamed in list order, so they match the ? markers by
                // position. The list is not cleared, so its values stay for later calls until the
                // caller changes them.
                foreach (string value in parameters)
                    command.Parameters.AddWithValue("", value);
                command.CommandTimeout = timeout;
                OdbcDataReader reader = command.ExecuteReader();
                int numFields = reader.FieldCount;
                // The first item holds the header row, the rest are pages of up to 1000 rows (at
                // least one page, empty when there are no rows).
                object[] rowData = new Object[numFields];
                for (int i = 0; i < numFields; i++)
                    rowData[i] = reader.GetName(i);
                yield return new List<object> { rowData };
                while (reader.Read())
                {
                    Object[] values = new Object[reader.FieldCount];
                    reader.GetValues(values);
                    results.Add(values);
                    // Unlike the file export, the header is not counted here, so 2500 rows yield
                    // the header and then pages of 1000, 1000 and 500.
                    if (results.Count == 1000)
                    {
                        yield return results;
                        results = new List<object>();
                    }
                }
                // Skips a trailing empty page when the rows filled the last page exactly, so 2000
                // rows give the header, 1000 and 1000. A result with no rows still gets one empty
                // page.
                if (results.Count > 0 || !reader.HasRows)
                    yield return results;
            }
            finally
            {
                connection.Close();
            }
        }
        /// <summary>
        /// The parameters list is not bound here. The connection is closed before the last
        /// createFile call. On any failure, including one from createFile, the catch closes it and
        /// returns the error text.
        /// </summary>
        public override string executeQueryAndCreateFile(string name, string value, string outputFileName)
        {
            OdbcDataReader reader;
            List<object> results = new List<object>();
            try
            {
                connection.Open();
                command = new OdbcCommand(value, connection);
                command.CommandTimeout = timeout;
                reader = command.ExecuteReader();
                string toReturn = "";
                bool appendedResult = false;
                int fieldCount = reader.FieldCount;
                object[] rowData = new Object[fieldCount];
                for (int i = 0; i < fieldCount; i++)
                {
                    rowData[i] = reader.GetName(i);
                }
                results.Add(rowData);
                while (reader.Read())
                {
                    Object[] values = new Object[reader.FieldCount];
                    reader.GetValues(values);
                    results.Add(values);

                    // The header counts toward the first 10000, so the first batch holds 9999 data
                    // rows. The flag is false only on the first createFile call.
                    if (results.Count == 10000)
                    {
                        toReturn = createFile(outputFileName, results, appendedResult);
                        results.Clear();
                        if (!appendedResult)
                            appendedResult = true;
                    }
                }
                connection.Close();
                toReturn = createFile(outputFileName, results, appendedResult);
                return toReturn;
            }
            catch (Exception e)
            {
                connection.Close();
                return "There was a problem executing your " + name + " query. Results: " + e.Message;
            }
        }
    }
}
