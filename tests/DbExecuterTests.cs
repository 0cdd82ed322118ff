/*
 * Runs the database query executers made by QueryExecuter.getQueryExecuter against one PostgreSQL
 * database, once for each database type where the test is a theory. Each test builds a fresh
 * executer through Executer, which fills in the option labels the factory reads. The tests then
 * check CSV export, paged query results, failure messages and connection tests. Every test
 * instance writes to its own temporary CSV path, which Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DataLinkSharedClasses;
using Xunit;

namespace DataLink.Tests
{
    /// <summary>The database executers through QueryExecuter.getQueryExecuter against PostgreSQL on 127.0.0.1:5432
    /// (database datalink_test, role datalink/datalink, unixODBC DSN datalink_test); Oracle and SQL Anywhere go
    /// through their stand-ins in stubs/DbDrivers (for SQL Anywhere, 5432 is not its default port 2638).</summary>
    public class DbExecuterTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so the GUID gives each test its own file and
        /// no two tests share one.
        /// </summary>
        private readonly string outputFile = Path.Combine(Path.GetTempPath(), "dbexec-" + Guid.NewGuid().ToString("N") + ".csv");

        public void Dispose()
        {
            File.Delete(outputFile);
        }

        private static QueryExecuter Executer(string dbType, string password = "datalink")
        {
            // ODBC connects through a DSN name, while the other types take host, database, port
            // and timeout. Both sets of options reach the same local PostgreSQL database, so every
            // type should answer the same queries alike.
            var options = dbType == "ODBC"
                ? new Dictionary<string, string> { { "ODBC Name", "datalink_test" }, { "User name", "datalink" }, { "Password", password } }
                : new Dictionary<string, string> { { "Server", "127.0.0.1" }, { "DB Name", "datalink_test" }, { "User name", "datalink" },
                                                   { "Password", password }, { "Port Number", "5432" }, { "Timeout", "30" } };
            // The last argument is useODBC, as the factory test below shows; passing false lets
            // dbType alone choose the executer.
            return QueryExecuter.getQueryExecuter(options, "District SIS", dbType, false, false);
        }

        [Theory]
        [InlineData("ODBC")]
        [InlineData("Oracle")]
        [InlineData("SQLAnywhere")]
        public void Export_WritesHeaderAndEveryRowAsCsv(string dbType)
        {
            // 10001 rows: a first write of the header and 9999 rows, then an appended one of the last two.
            var result = Executer(dbType).executeQueryAndCreateFile("Students",
                "SELECT n AS id, CASE WHEN n = 2 THEN 'Smith, \"Bo\"' ELSE 'N' || n END AS name FROM generate_series(1, 10001) n ORDER BY n",
                outputFile);

            Assert.Equal(outputFile, result);
            // Every row ends in CRLF, so splitting on it leaves one empty piece after the final
            // row. The header plus 10001 rows gives 10002 lines and 10003 pieces, and the last
            // piece is checked to be empty below.
            var lines = File.ReadAllText(outputFile).Split(new[] { "\r\n" }, StringSplitOptions.None);
            Assert.Equal(10003, lines.Length);
            Assert.Equal("id,name", lines[0]);
            Assert.Equal("1,N1", lines[1]);
            // The name holds a comma and quotes, so the field is wrapped in quotes and each inner
            // quote is doubled: Smith, "Bo" becomes "Smith, ""Bo""".
            Assert.Equal("2,\"Smith, \"\"Bo\"\"\"", lines[2]);
            Assert.Equal("10001,N10001", lines[10001]);
            Assert.Equal("", lines[10002]);
        }

        [Fact]
        public void OdbcExecuteQuery_YieldsTheHeaderListThenPagesOfRows()
        {
            var executer = Executer("ODBC");
            // executeQuery yields lists: the first holds only the column names as one object[],
            // and each later list is a page of row arrays.
            var items = executer.executeQuery("SELECT n, 'x' AS tag FROM generate_series(1, 2500) n ORDER BY n").Cast<List<object>>().ToList();

            Assert.Equal(new object[] { "n", "tag" }, (object[])items[0].Single());
            // Pages hold at most 1000 rows, so 2500 rows come back as pages of 1000, 1000 and 500.
            Assert.Equal(new[] { 1000, 1000, 500 }, items.Skip(1).Select(page => page.Count));
            Assert.Equal(new object[] { 2500, "x" }, (object[])items[3].Last());

            // The same executer runs the next query (as a SIS Central request does).
            var empty = executer.executeQuery("SELECT n FROM generate_series(1, 2500) n WHERE n < 0").Cast<List<object>>().ToList();
            Assert.Equal(new object[] { "n" }, (object[])empty[0].Single());
            // A query with no rows still yields the header list, followed by a single empty page.
            Assert.Empty(empty.Skip(1).Single());
        }

        [Theory]
        [InlineData("ODBC")]
        [InlineData("Oracle")]
        [InlineData("SQLAnywhere")]
        public void FailingQuery_ReturnsTheExecutersMessage(string dbType)
        {
            var result = Executer(dbType).executeQueryAndCreateFile("Students", "SELECT * FROM no_such_table", outputFile);

            // The failure text names the query title that was passed in and carries the database's
            // own error.
            Assert.StartsWith("There was a problem executing your Students query. Results: ", result);
            Assert.Contains("no_such_table", result);
        }

        [Theory]
        [InlineData("ODBC")]
        [InlineData("Oracle")]
        [InlineData("SQLAnywhere")]
        public void TestConnection_PassesOnlyWithTheRightPassword(string dbType)
        {
            var good = Executer(dbType);
            good.testConnection();
            Assert.True(good.passedTest);

            // Only the password changes, so a failed test shows the executer reports bad
            // credentials through passedTest rather than by throwing.
            var bad = Executer(dbType, "wrong");
            bad.testConnection();
            Assert.False(bad.passedTest);
        }

        [Fact]
        public void Factory_HandsOptionsInLabelOrderAndPicksTheExecuterByDbType()
        {
            // useODBC: ODBC's labels, whatever the dbType says.
            var odbc = QueryExecuter.getQueryExecuter(new Dictionary<string, string> { { "Server", "elsewhere" }, { "ODBC Name", "datalink_test" },
                { "User name", "datalink" }, { "Password", "datalink" } }, "District SIS", "MSSQL", false, true);
            Assert.IsType<ODBCQueryExecuter>(odbc);
            odbc.testConnection();
            Assert.True(odbc.passedTest);

            // An absent option (Timeout) is handed on as "".
            var oracle = QueryExecuter.getQueryExecuter(new Dictionary<string, string> { { "Server", "127.0.0.1" }, { "DB Name", "datalink_test" },
                { "User name", "datalink" }, { "Password", "datalink" }, { "Port Number", "5432" } }, "District SIS", "Oracle", false, false);
            oracle.testConnection();
            Assert.True(oracle.passedTest);

            // With no options and useODBC false, the factory returns null both for MSSQL and for a
            // type it does not know.
            Assert.Null(QueryExecuter.getQueryExecuter(new Dictionary<string, string>(), "District SIS", "MSSQL", false, false));
            Assert.Null(QueryExecuter.getQueryExecuter(new Dictionary<string, string>(), "District SIS", "VisualFoxPro", false, false));
        }
    }
}
