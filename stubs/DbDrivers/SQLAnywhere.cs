// Stand-in for iAnywhere.Data.SQLAnywhere (SAP SQL Anywhere's .NET provider, not served here): only
// the members SQLAnywhereQueryExecuter calls. The SQL goes to PostgreSQL through System.Data.Odbc,
// with Host (host:port) as the server and port, or else ServerName on SQL Anywhere's default port 2638,
// DatabaseName as the database and UserID and Password from the connection string.
using System;
using System.Data.Common;
using System.Data.Odbc;
using DbDrivers;

namespace iAnywhere.Data.SQLAnywhere
{
    public sealed class SAConnectionStringBuilder : DbConnectionStringBuilder
    {
        private string get(string key)
        {
            object value;
            return TryGetValue(key, out value) ? Convert.ToString(value) : "";
        }

        public string Integrated { get { return get("Integrated"); } set { this["Integrated"] = value; } }
        public string UserID { get { return get("UserID"); } set { this["UserID"] = value; } }
        public string Password { get { return get("Password"); } set { this["Password"] = value; } }
        public string ServerName { get { return get("ServerName"); } set { this["ServerName"] = value; } }
        public string Host { get { return get("Host"); } set { this["Host"] = value; } }
        public string DatabaseName { get { return get("DatabaseName"); } set { this["DatabaseName"] = value; } }
        public int ConnectionTimeout { set { this["Connection Timeout"] = value; } }
    }

    public sealed class SAConnection
    {
        internal readonly OdbcConnection odbc;

        public SAConnection(string connectionString)
        {
            var builder = new SAConnectionStringBuilder { ConnectionString = connectionString };
            string[] host = (builder.Host != "" ? builder.Host : builder.ServerName).Split(':');
            odbc = PostgresOdbc.Connect(host[0], host.Length > 1 ? host[1] : "2638", builder.DatabaseName, builder.UserID, builder.Password);
        }

        /// <summary>
        /// Unlike the real SQL Anywhere provider, which reports driver errors as SAException, this
        /// stub lets OdbcException through here and in ExecuteReader. SAConnection here also has no
        /// Dispose, while the real class is a DbConnection.
        /// </summary>
        public void Open() { odbc.Open(); }

        public void Close() { odbc.Close(); }
    }

    public sealed class SACommand
    {
        private readonly OdbcCommand odbc;

        public SACommand(string commandText, SAConnection connection)
        {
            odbc = new OdbcCommand(commandText, connection.odbc);
        }

        public int CommandTimeout { get { return odbc.CommandTimeout; } set { odbc.CommandTimeout = value; } }

        public SADataReader ExecuteReader() { return new SADataReader(odbc.ExecuteReader()); }
    }

    public sealed class SADataReader
    {
        private readonly OdbcDataReader odbc;

        internal SADataReader(OdbcDataReader reader) { odbc = reader; }

        public int FieldCount { get { return odbc.FieldCount; } }

        public string GetName(int i) { return odbc.GetName(i); }

        public bool Read() { return odbc.Read(); }

        public int GetValues(object[] values) { return odbc.GetValues(values); }
    }
}
