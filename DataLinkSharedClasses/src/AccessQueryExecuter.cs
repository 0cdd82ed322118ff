/*
 * Runs queries against an Access (Jet) database file over OLE DB and writes the results to an
 * output file in batches. The constructor builds one connection string in the builder, which
 * serves two connections: the long-lived one used by testConnection, openConnection and
 * closeConnection, and a short-lived one that each export opens. An export gathers the header row
 * and data rows into a list, hands it to the inherited createFile every 10000 entries, and returns
 * either createFile's last result or an error text instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Data.SqlClient;
namespace DataLinkSharedClasses
{
    [Serializable]
    public class AccessQueryExecuter : QueryExecuter
    {
        private OleDbConnection connection;
        private OleDbConnectionStringBuilder builder = new OleDbConnectionStringBuilder();
        /// <summary>
        /// An empty MDWFile leaves out the system database entry. An empty user leaves out both
        /// User Id and Password, so pass is only used when a user is given.
        /// </summary>
        public AccessQueryExecuter(string DBFile, string MDWFile, string user, string pass)
        {
            builder.DataSource = DBFile;
            builder.Provider = "Microsoft.Jet.OLEDB.4.0";
            builder.Add("Mode", "Share Deny None");
            builder.Add("Jet OLEDB:Database Locking Mode", "1");

            if (MDWFile != "")
            {
                builder.Add("JET OLEDB:System Database", MDWFile);
            }
            if (user != "")
            {
                builder["User Id"] = user;
                builder["Password"] = pass;
            }

            connection = new OleDbConnection(builder.ConnectionString);
        }

        /// <summary>
        /// Opens and closes the constructor's connection. On success it logs Success and sets
        /// passedTest; on failure it only logs the message, leaving passedTest as it was.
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
            catch(Exception e)
            {
                log.writeLog(e.Message);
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
            List<object> results;
            string toReturn = "";
            // A fresh connection is built for each export and disposed on exit. The one from the
            // constructor is kept for testConnection and openConnection.
            using (OleDbConnection connection = new OleDbConnection(builder.ConnectionString))
            {
                try
                {
                    connection.Open();
                    OleDbCommand command = new OleDbCommand(value, connection);
                    command.CommandTimeout = 300;
                    OleDbDataReader reader = command.ExecuteReader();
                    results = new List<object>();

                    bool appendedResult = false;
                    // With no rows, not even the header row is added, so the final createFile call
                    // gets an empty list with the flag false.
                    if (reader.HasRows)
                    {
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

                            // The header row counts toward the 10000, so the first batch holds
                            // 9999 data rows and later batches hold 10000. With 25000 rows,
                            // batches are flushed after rows 9999 and 19999, and the final call
                            // writes 5001 rows. The flag is false only for the first createFile
                            // call.
                            if (results.Count == 10000)
                            {
                                toReturn = createFile(outputFileName, results, appendedResult);
                                results.Clear();
                                if (!appendedResult)
                                    appendedResult = true;
                            }
                        }
                    }
                    // Writes whatever is left. If the last batch was exactly full, this call gets
                    // an empty list with the flag true.
                    toReturn = createFile(outputFileName, results, appendedResult);
                }
                catch(Exception e)
                {
                    // Any failure, including one from createFile, ends the export with this
                    // message in place of createFile's result.
                    return "Query to run:" + name + "\nResult:" + e.Message;
                }
            }
            return toReturn;
        }
    }
}
