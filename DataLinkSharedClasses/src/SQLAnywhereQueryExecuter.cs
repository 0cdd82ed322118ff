/*
 * Runs queries on a SQL Anywhere server and writes the results to an output file in batches. The
 * constructor fills one connection string builder, which is kept for masked logging. It also
 * creates the single connection that testConnection, openConnection, closeConnection and
 * executeQueryAndCreateFile share. An export opens that connection, reads the header and rows into
 * lists handed to the inherited createFile every 10000 entries, and closes the connection in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Data.SqlClient;
using iAnywhere.Data.SQLAnywhere;
namespace DataLinkSharedClasses
{
    [Serializable]
    public class SQLAnywhereQueryExecuter : QueryExecuter
    {
        private SAConnection connection;
        private SAConnectionStringBuilder connectionString;
        private int queryTimeout;

        /// <summary>
        /// An empty user switches to integrated login and pass is ignored; otherwise both are set.
        /// An empty timeout falls back to "300", and any other text must parse as an integer.
        /// testmode sets the connection timeout to 5 seconds, while the command timeout stays as
        /// given.
        /// </summary>
        public SQLAnywhereQueryExecuter(string host, string db, string user, string pass, string port, bool testmode, string timeout = "300")
        {
            if (timeout == "")
                timeout = "300";
            queryTimeout = Convert.ToInt32(timeout);
            connectionString = new SAConnectionStringBuilder();
            if (user == "")
                connectionString.Integrated = "YES";
            else
            {
                connectionString.Integrated = "NO";
                connectionString.UserID = user;
                connectionString.Password = pass;
            }
            connectionString.ServerName = host;
            // A port given goes with the host (host:port); without one the server is found on the
            // default port.
            if (port != "")
                connectionString.Host = host + ":" + port;
            connectionString.DatabaseName = db;
            if (testmode)
                connectionString.ConnectionTimeout = 5;
            else
                connectionString.ConnectionTimeout = queryTimeout;

            connection = new SAConnection(connectionString.ToString());
        }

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
                // The builder is copied into a new one before masking, so the stored connection
                // string keeps the real password while the log shows ****.
                SAConnectionStringBuilder loggedConnectionString = new SAConnectionStringBuilder();
                loggedConnectionString.ConnectionString = connectionString.ConnectionString;
                loggedConnectionString.Password = "****";
                log.writeLog("Failed with the following error:\n" + ex.Message +
                    "\nConnection string:" + loggedConnectionString.ToString());
            }
        }

        public override void openConnection() { connection.Open(); }
        public override void closeConnection() { connection.Close(); }

        public override IEnumerable<Object> executeQuery(string query, bool sisC = false)
        {
            yield return null;
        }

        public override string executeQueryAndCreateFile(string name, string value, string outputFileName)
        {
            SADataReader reader;
            List<object> results = new List<object>();
            // Only opening the connection and starting the reader are guarded. Errors while
            // reading rows or writing files propagate to the caller, after the connection is closed.
            try
            {
                connection.Open();
                SACommand command = new SACommand(value, connection);
                command.CommandTimeout = queryTimeout;
                reader = command.ExecuteReader();
            }
            catch (Exception e)
            {
                connection.Close();
                return "There was a problem executing your " + name + " query. Results: " + e.Message;
            }

            string returnMessage = "";
            try
            {
            bool appendedResult = false;
            int fieldCount = reader.FieldCount;
            object[] rowData = new Object[fieldCount];
            for(int i = 0; i < fieldCount; i++)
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
                // rows and later batches 10000. The flag is false only for the first createFile
                // call, and each flush starts a new list.
                if (results.Count == 10000)
                {
                    returnMessage = createFile(outputFileName,results, appendedResult);
                    results = new List<object>();
                    if (!appendedResult)
                        appendedResult = true;
                }
            }
            // Gets the remainder, which is an empty list when the last batch was exactly full:
            // 19999 rows give two full batches and then an empty final call.
            returnMessage = createFile(outputFileName, results, appendedResult);
            }
            finally
            {
            // Runs on success and on any read or file error; in the error case the exception still
            // reaches the caller after the close.
            connection.Close();
            }
            return returnMessage;
        }
    }
}
