/*
 * Runs queries on an Oracle server over TCP through the managed Oracle client and writes the
 * results to an output file in batches. The constructor only stores a connection string.
 * testConnection and executeQueryAndCreateFile each create a new connection in the shared field
 * and dispose it when done, so openConnection and closeConnection act on whichever connection was
 * last stored there. Failures are logged or returned as text rather than thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Data.SqlClient;
using Oracle.ManagedDataAccess.Client;
namespace DataLinkSharedClasses
{
    [Serializable]
    public class OracleQueryExecuter : QueryExecuter
    {
        private OracleConnection connection;
        private int queryTimeout;
        private string oracleDBConnString;

        /// <summary>
        /// An empty timeout falls back to "300"; any other text must parse as an integer or
        /// Convert.ToInt32 throws. The same text is used as Connection Timeout in the string and,
        /// once parsed, as the command timeout in seconds.
        /// </summary>
        public OracleQueryExecuter(string host, string SID, string user, string pass, string port, bool testmode, string timeout = "300")
        {
            if (timeout == "")
                timeout = "300";
            queryTimeout = Convert.ToInt32(timeout);
            // The SID argument fills SERVICE_NAME, and user and pass are inserted as given, so a
            // value containing a semicolon would split the string.
            this.oracleDBConnString = "Data Source=(DESCRIPTION=(ADDRESS_LIST=(ADDRESS=(PROTOCOL=TCP)(HOST=" + host + ")" +
                                 "(PORT=" + port + ")))(CONNECT_DATA=(SERVER=DEDICATED)" +
                                 "(SERVICE_NAME=" + SID + ")));" +
                                 "User Id=" + user + ";" +
                                 "Password=" + pass +
                                ";Connection Timeout=" + timeout + ";Validate Connection=True";
        }

        public override void openConnection()
        {
            connection.Open();
        }

        public override void closeConnection()
        {
            connection.Close();
        }

        /// <summary>
        /// The using block disposes the new connection whether Open succeeds or throws. Errors
        /// raised as OracleException are logged as a failed connection; any other exception is
        /// logged with a hint to install the client components.
        /// </summary>
        public override void testConnection()
        {
            try
            {
                using(connection =new OracleConnection(this.oracleDBConnString))
                {
                    connection.Open();
                    connection.Close();
                    log.writeLog("Success");
                    passedTest = true;
                }
            }
            catch (OracleException oe)
            {
                log.writeLog("Connection Failed:" + oe.Message);
            }
            catch(Exception e)
            {
                log.writeLog("There was an error while trying to open the connection. This is most likely a result of not having the Oracle Data Access Components installed on this PC." +
                    " Please download them from http://www.oracle.com/technetwork/developer-tools/visual-studio/downloads/index.html and install, then try again. \n" + e.Message);
            }
        }

        public override IEnumerable<Object> executeQuery(string query, bool sisC = false) { yield return null; }

        /*This is used to execute a query and create a file with the results.
         */
        public override string executeQueryAndCreateFile(string name, string value, string outputFileName)
        {
            List<object> results;
            string toReturn = "";

            // Creating the connection is guarded on its own, so a failure at this step returns the
            // install hint rather than the query error text below.
            try
            {
                connection = new OracleConnection(this.oracleDBConnString);
            }
            catch (Exception e)
            {
                return "There was an error while trying to open the connection. This is most likely a result of not having the Oracle Data Access Components installed on this PC." +
                    " Please download them from http://www.oracle.com/technetwork/developer-tools/visual-studio/downloads/index.html and install, then try again. \n" + e.Message;
            }

            // Disposing here covers every return inside the block, including both error returns.
            using (connection)
            {            
                OracleDataReader reader;
                // Failures in Open or ExecuteReader return the message naming the query. Failures
                // while reading rows or writing files return only the exception message, from the
                // second catch.
                try
                {
                    connection.Open();
                    OracleCommand command = new OracleCommand(value, connection);
                    command.CommandTimeout = queryTimeout;
                    reader = command.ExecuteReader();
                }
                catch (Exception e)
                {
                    return "There was a problem executing your " + name + " query. Results: " + e.Message;
                }

                results = new List<object>();
                try 
                {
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

                        // The header counts toward the first 10000, so the first batch holds 9999
                        // data rows. With 25000 rows, batches are flushed after rows 9999 and
                        // 19999 and the last call gets 5001 rows. The flag is false only on the
                        // first call.
                        if (results.Count == 10000)
                        {
                            toReturn = createFile(outputFileName, results, appendedResult);
                            results.Clear();
                            if (!appendedResult)
                                appendedResult = true;
                        }
                    }
                    // Writes the remainder. If the last batch was exactly full, this call gets an
                    // empty list with the flag true.
                    toReturn = createFile(outputFileName, results, appendedResult);
                }
                catch (Exception e)
                {
                    return e.Message;
                }
            }
            return toReturn;
        }
    }
}
