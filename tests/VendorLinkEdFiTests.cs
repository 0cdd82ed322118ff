using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DataLinkSharedClasses;
using StandIns;
using Xunit;

namespace DataLink.Tests
{
    /// <summary>
    /// The VendorLink and Ed-Fi executers through QueryExecuter.getQueryExecuter against their stand-ins. Their
    /// token hosts (auth.progressbook.com, api.ed-fi.org) are pointed at 127.0.0.1 by /etc/hosts and answered over
    /// TLS on port 443 with the certificate of stubs/make-test-ca.sh, so these tests run as root after that script.
    /// </summary>
    public class VendorLinkEdFiTests : IClassFixture<VendorLinkEdFiTests.Servers>
    {
        private const int vendorLinkPort = 18460;

        public class Servers : IDisposable
        {
            private readonly HttpServer vendorLink;
            private readonly HttpServer edFi;
            /// <summary>
            /// The Guid in the folder name keeps separate runs from sharing or deleting each
            /// other's data.
            /// </summary>
            private readonly string dataFolder = Path.Combine(Path.GetTempPath(), "vendorlink-" + Guid.NewGuid().ToString("N"));

            public Servers()
            {
                // The data's school year and attendance dates are those the executer asks for today.
                string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "sis3", "vendorlink");
                foreach (string file in Directory.GetFiles(source, "*.json", SearchOption.AllDirectories))
                {
                    // The file's path relative to source is kept: Substring skips the source path
                    // plus its separator, so source/a/b.json becomes dataFolder/a/b.json.
                    string copy = Path.Combine(dataFolder, file.Substring(source.Length + 1));
                    Directory.CreateDirectory(Path.GetDirectoryName(copy));
                    // Each file's placeholders are filled with the same values the expected rows
                    // use: SchoolYear and today's date as yyyy-MM-dd.
                    File.WriteAllText(copy, File.ReadAllText(file).Replace("$SCHOOLYEAR$", SchoolYear).Replace("$TODAY$", DateTime.Now.ToString("yyyy-MM-dd")));
                }
                // The arguments are positional: client id, secret and district must match what the
                // VendorLink helper sends, and dataFolder is filled before the server starts.
                vendorLink = Program.Servers["vendorlink"](vendorLinkPort, new[] { "vlclient", "vlsecret", "YOUR_SUBSCRIPTION_KEY", "77", dataFolder });
                // This key and secret match what the Ed-Fi test sends as its right secret.
                edFi = Program.Servers["edfi"](443, new[] { "edfikey", "edfisecret" });
            }

            public void Dispose()
            {
                vendorLink.Dispose();
                edFi.Dispose();
                // The data folder is deleted last, after both servers are disposed.
                Directory.Delete(dataFolder, true);
            }
        }

        /// <summary>
        /// The school year rolls over after June. In July it is next calendar year, while in June
        /// it is still the current one.
        /// </summary>
        private static string SchoolYear => (DateTime.Today.Month > 6 ? DateTime.Today.Year + 1 : DateTime.Today.Year).ToString();

        private static QueryExecuter VendorLink(string secret)
        {
            // The connection keys and the two source names select the VendorLink executer; only
            // the secret varies between calls.
            return QueryExecuter.getQueryExecuter(new Dictionary<string, string> { { "URL", "http://127.0.0.1:" + vendorLinkPort },
                { "Client ID", "vlclient" }, { "Client Secret", secret }, { "District", "77" } }, "ProgressBook", "VendorLink", false, false);
        }

        private static List<string> TestConnectionLog(QueryExecuter executer)
        {
            var lines = new List<string>();
            // forwardEvent gets each log line, so the outcome of testConnection can be checked as
            // a list of strings.
            executer.log.forwardEvent = lines.Add;
            executer.testConnection();
            return lines;
        }

        [Fact]
        public void VendorLinkTestConnection_GetsATokenOnlyWithTheRightSecret()
        {
            Assert.Equal(new[] { "Connection is working" }, TestConnectionLog(VendorLink("vlsecret")));
            // A wrong secret gives a single error line rather than an exception, and the text must
            // match the executer's message exactly, spelling included.
            Assert.Equal(new[] { "Error: Didn't recieve token. Check client Id, client secret, and URL" }, TestConnectionLog(VendorLink("wrong")));
        }

        [Fact]
        public void VendorLinkExports_WriteEachKeywordsRows()
        {
            // Convert.ToString of Today yields the current culture's default format with a
            // midnight time, which is how the attendance date column is expected to appear.
            string today = Convert.ToString(DateTime.Today);
            // keyword, data rows, header, first row
            var expected = new[]
            {
                new object[] { "organization", 3, "organizationid,organizationinternalID,name,type,address1,address2,city,state,zip,phoneNumber",
                    "011111,S1REF,Glenvale Elementary,ELEMENTARY,10 Oak St,,Glenvale,OH,43001," },
                new object[] { "student", 1, "organizationid,organizationinternalID,studentid,studentinternalID,webLoginID,firstName,lastName,middleName,gender,birthDate,gradeLevel,gradYear,preferredLanguage1ID,address1,address2,city,state,zip,phoneNumbers,emailAddresses,extras",
                    "011111,,100234,5a1c0b6e9d2f4c3b8a7e6d5c4b3a2910,,Ava,Lind,Inés,F," + Convert.ToString(new DateTime(2015, 4, 9)) + ",03,2033,eng,12 Elm St,,Glenvale,OH,43001,"
                    + "\"{\"\"mobile\"\":[\"\"555-0102\"\"],\"\"primary\"\":[\"\"555-0101\"\"],\"\"sms\"\":[\"\"555-0102\"\"]}\",\"{\"\"primary\"\":[\"\"ava@example.org\"\"]}\",\"{\"\"statusCode\"\":\"\"A\"\"}\"" },
                new object[] { "parent", 1, "organizationid,studentid,parentid,lastName,firstName,preferredLanguage1ID,address1,city,state,zip,emailAddress,primaryphoneNumber,alternatephoneNumber,mobilephoneNumber,smsNumber,workphoneNumber",
                    "022222,5a1c0b6e9d2f4c3b8a7e6d5c4b3a2910,P1,Lind,Noah,eng,12 Elm St,Glenvale,OH,43001,noah@example.org,555-0201,,555-0202,," },
                new object[] { "staff", 2, "organizationid,organizationinternalID,teacherid,teacherinternalID,roleid,title,webLoginID,firstName,lastName,middleName,gender,birthDate,preferredLanguage1ID,address1,address2,city,state,zip,directoryPhoneNumber,directoryEmailAddress,phoneNumbers,emailAddresses,extras",
                    "011111,S1REF,9001,T1,,,,Mia,Hart,,,,,,,,,,,,\"{\"\"work\"\":[\"\"555-0301\"\"]}\",\"{\"\"work\"\":[\"\"mia.hart@glenvale.example\"\"]}\",{}" },
                new object[] { "section", 2, "organizationid,organizationinternalID,courseid,sectionid,period,number,teacherid,teacherinternalID,room",
                    "GES,,MATH3,7001,2,,9001,," },
                new object[] { "course", 2, "organizationid,organizationinternalID,courseid,name,description,credits,extras",
                    "011111,S1REF,MATH3,Math 3,Third grade math,1,{}" },
                new object[] { "schedule", 1, "organizationid,organizationinternalID,studentinternalID,sectionid,sectioninternalID,startDate,endDate",
                    "GES,1,5a1c0b6e9d2f4c3b8a7e6d5c4b3a2910,7001,,," },
                new object[] { "attendancecodes", 3, "organizationid,category,description", "011111,AC1_UA,Unexcused absence" },
                new object[] { "dailyattendance", 1, "organizationid,studentid,studentinternalID,sectionid,date,category,description,extras",
                    "011111,,5a1c0b6e9d2f4c3b8a7e6d5c4b3a2910,," + today + ",UA,Unexcused absence,\"{\"\"schoolYear\"\":\"\"" + SchoolYear + "\"\",\"\"ReasonID\"\":\"\"Illness\"\"}\"" },
                new object[] { "periodattendance", 2, "organizationid,studentid,studentinternalID,sectionid,date,category,description,extras",
                    "011111,,5a1c0b6e9d2f4c3b8a7e6d5c4b3a2910,," + today + ",T,Tardy,\"{\"\"schoolYear\"\":\"\"" + SchoolYear + "\"\",\"\"ReasonID\"\":\"\"Illness\"\"}\"" },
            };

            // One executer runs all of a data set's queries, as the service does.
            var executer = VendorLink("vlsecret");
            // One path is reused for every keyword, and each export overwrites the file left by
            // the last.
            string file = Path.Combine(Path.GetTempPath(), "vendorlink-" + Guid.NewGuid().ToString("N") + ".csv");
            try
            {
                foreach (var e in expected)
                {
                    // The keyword is passed as both the query and its name, and the call must
                    // return the path it wrote.
                    Assert.Equal(file, executer.executeQueryAndCreateFile((string)e[0], (string)e[0], file));
                    // Splitting on CRLF with empty entries removed drops the trailing line break,
                    // so Length - 1 counts the data rows after the header.
                    var lines = File.ReadAllText(file).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    // The keyword is part of both arrays, so a failure shows which export
                    // differed. ElementAtOrDefault gives null instead of throwing when only a
                    // header was written.
                    Assert.Equal(new object[] { e[0], e[1], e[2], e[3] }, new object[] { e[0], lines.Length - 1, lines[0], lines.ElementAtOrDefault(1) });
                }
            }
            finally
            {
                // Runs even when an assertion fails, so no CSV is left in the temp folder.
                File.Delete(file);
            }
        }

        [Fact]
        public void EdFiTestConnection_SignsInWithAnAuthorizationCodeThenAToken()
        {
            // The Ed-Fi executer is given its real host name over https; only the app secret
            // varies.
            Func<string, QueryExecuter> edFi = secret => QueryExecuter.getQueryExecuter(new Dictionary<string, string> { { "URL", "https://api.ed-fi.org" },
                { "App Key", "edfikey" }, { "App Secret", secret } }, "Ed-Fi ODS", "Ed-Fi", false, false);

            Assert.Equal(new[] { "Connection is working" }, TestConnectionLog(edFi("edfisecret")));
            // A rejected Ed-Fi secret gives the same single error line as VendorLink.
            Assert.Equal(new[] { "Error: Didn't recieve token. Check client Id, client secret, and URL" }, TestConnectionLog(edFi("wrong")));
        }
    }
}
