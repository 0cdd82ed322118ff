// Stand-in for Oracle.ManagedDataAccess.Client (Oracle Data Provider for .NET, not served here):
// only the members OracleQueryExecuter calls. The SQL goes to PostgreSQL through System.Data.Odbc,
// with HOST, PORT and SERVICE_NAME (the database) from the Data Source descriptor and User Id and
// Password from the connection string. Driver errors surface as OracleException, as ODP.NET's do.
using System;
using System.Data.Odbc;
using System.Text.RegularExpressions;
using DbDrivers;

namespace Oracle.ManagedDataAccess.Client
{
    public sealed class OracleConnection : IDisposable
    {
        internal readonly OdbcConnection odbc;

        public OracleConnection(string connectionString)
        {
            odbc = PostgresOdbc.Connect(part(connectionString, @"\(HOST=([^)]*)\)"), part(connectionString, @"\(PORT=([^)]*)\)"),
                part(connectionString, @"\(SERVICE_NAME=([^)]*)\)"), part(connectionString, @"(?:^|;)\s*User Id\s*=([^;]*)"),
                part(connectionString, @"(?:^|;)\s*Password\s*=([^;]*)"));
        }

        private static string part(string connectionString, string pattern)
        {
            return Regex.Match(connectionString, pattern, RegexOptions.IgnoreCase).Groups[1].Value.Trim();
        }

        public void Open()
        {
            try { odbc.Open(); }
            catch (OdbcException e) { throw new OracleException(e); }
        }

        public void Close() { odbc.Close(); }

        public void Dispose() { odbc.Dispose(); }
    }

    public sealed class OracleCommand
    {
        private readonly OdbcCommand odbc;

        public OracleCommand(string commandText, OracleConnection connection)
        {
            odbc = new OdbcCommand(commandText, connection.odbc);
        }

        public int CommandTimeout { get { return odbc.CommandTimeout; } set { odbc.CommandTimeout = value; } }

        public OracleDataReader ExecuteReader()
        {
            try { return new OracleDataReader(odbc.ExecuteReader()); }
            catch (OdbcException e) { throw new OracleException(e); }
        }
    }

    public sealed class OracleDataReader
    {
        private readonly OdbcDataReader odbc;

        internal OracleDataReader(OdbcDataReader reader) { odbc = reader; }

        public int FieldCount { get { return odbc.FieldCount; } }

        public string GetName(int i) { return odbc.GetName(i); }

        public bool Read() { return odbc.Read(); }

        public int GetValues(object[] values) { return odbc.GetValues(values); }
    }

    public sealed class OracleException : Exception
    {
        internal OracleException(OdbcException inner) : base(inner.Message, inner) { }
    }
}
