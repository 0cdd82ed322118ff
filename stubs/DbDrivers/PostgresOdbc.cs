// Shared by the stand-ins for Oracle.ManagedDataAccess.Client and iAnywhere.Data.SQLAnywhere (not
// the real drivers): PostgreSQL stands in for Oracle and SQL Anywhere servers, reached through
// System.Data.Odbc and PostgreSQL's ODBC driver "PostgreSQL Unicode" (unixODBC).
using System.Data.Odbc;

namespace DbDrivers
{
    internal static class PostgresOdbc
    {
        /// <summary>An ODBC connection to the PostgreSQL server named; an empty port is PostgreSQL's default.</summary>
        public static OdbcConnection Connect(string server, string port, string database, string user, string password)
        {
            string connectionString = "Driver={PostgreSQL Unicode};Server=" + server + ";Database=" + database +
                                      ";Uid=" + user + ";Pwd=" + password;
            if (!string.IsNullOrEmpty(port))
                connectionString += ";Port=" + port;
            return new OdbcConnection(connectionString);
        }
    }
}
