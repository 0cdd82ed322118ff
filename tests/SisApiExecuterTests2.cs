/*
 * Runs the connection tests, exports and live queries of three more SIS API types against local
 * HTTP servers. Each server reads a fresh copy of its test data with today's date and the school
 * year written in. Every test gets a new instance: the constructor switches the current culture to
 * the invariant one, and Dispose restores it and deletes every folder made through NewFolder, data
 * copies included. Executer starts the server and builds the executer, routing its log lines into
 * logged. Sorted, FileLines and QueryLines turn files and query answers into a header plus sorted
 * lines, which AssertFirstLines checks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using DataLinkSharedClasses;
using StandIns;
using Xunit;

namespace DataLink.Tests
{
    /// <summary>The eSchoolPLUS, Illuminate and InformationNow executers through QueryExecuter.getQueryExecuter against
    /// their stand-in servers (stubs/StandIns), started here on a free loopback port over a copy of
    /// tests/data/sis2/&lt;api&gt; in which {today} and {year} (the school year the executers take as current) are
    /// filled in. Each export is checked by its header and its first row (rows sorted); an expected row ending in
    /// "…" is checked up to there.</summary>
    public class SisApiExecuterTests2 : IDisposable
    {
        /// <summary>
        /// Today in yyyy-MM-dd form, the form the data files and expected rows use.
        /// </summary>
        private static string Today => DateTime.Today.ToString("yyyy-MM-dd");
        /// <summary>
        /// The school year counts from July: in months 7 to 12 of year N it is N + 1, in months 1
        /// to 6 it is N. For example, a day in September of year N gives N + 1.
        /// </summary>
        private static string Year => (DateTime.Today.Month > 6 ? DateTime.Today.Year + 1 : DateTime.Today.Year).ToString();

        // The stand-in's name, the URL the executer is given (after the port), then the credentials in label order.
        private static readonly Dictionary<string, string[]> apis = new Dictionary<string, string[]>
        {
            { "eSchoolPlus-API", new[] { "eschoolplus", "/plus360/api/v1", "district-key", "s3cret" } },
            { "Illuminate", new[] { "illuminate", "", "district-key", "s3cret", "user-key", "user-s3cret" } },
            { "InformationNow-API", new[] { "informationnow", "/api", "district-user", "s3cret" } },
        };

        /// <summary>
        /// Holds the folders Dispose deletes, in creation order, so folders[0] is the first folder
        /// a test made.
        /// </summary>
        private readonly List<string> folders = new List<string>();
        /// <summary>
        /// Log lines of every executer this instance builds. The connection test clears it between
        /// its two rounds.
        /// </summary>
        private readonly List<string> logged = new List<string>();
        /// <summary>
        /// Field initializers run before the constructor body, so this holds the culture that was
        /// current before the switch to the invariant one.
        /// </summary>
        private readonly CultureInfo culture = CultureInfo.CurrentCulture;

        public SisApiExecuterTests2()
        {
            // Dates the executers write with ToString() come out in the invariant culture.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        }

        public void Dispose()
        {
            CultureInfo.CurrentCulture = culture;
            // Each folder is deleted recursively, so files a test wrote go with it.
            foreach (string folder in folders) Directory.Delete(folder, true);
        }

        private string NewFolder()
        {
            // The GUID in N format gives 32 hex digits with no dashes, unique per call.
            string folder = Path.Combine(Path.GetTempPath(), "sis2-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            folders.Add(folder);
            return folder;
        }

        /// <summary>A new folder with a copy of tests/data/sis2/{server}, {today} and {year} filled in (in names too).</summary>
        private string Data(string server)
        {
            string from = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "sis2", server);
            string to = NewFolder();
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // The path below the source folder is kept. {today} in a file or folder name
                // becomes today's date, but {year} is replaced only inside JSON contents.
                string target = to + file.Substring(from.Length).Replace("{today}", Today);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // Only .json files are read as text and filled in. Other files, such as images,
                // are copied byte for byte.
                if (file.EndsWith(".json"))
                    File.WriteAllText(target, File.ReadAllText(file).Replace("{today}", Today).Replace("{year}", Year));
                else
                    File.Copy(file, target);
            }
            return to;
        }

        /// <summary>
        /// secret replaces only the executer's last credential, while the server keeps the one from
        /// apis. When data names an already prepared folder, no new copy is made.
        /// </summary>
        private QueryExecuter Executer(string dbType, out HttpServer server, string secret = null, string parameters = "", string data = null)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string[] api = apis[dbType];
            // ToArray makes a new array, so changing its last element below leaves the apis entry
            // unchanged.
            string[] credentials = api.Skip(2).ToArray();
            // The server receives the credentials, then an application key that only the third
            // apis entry passes, then the data folder.
            server = Program.Servers[api[0]](port, credentials.Concat(dbType == "InformationNow-API" ? new[] { "YOUR_APPLICATION_KEY" } : new string[0])
                .Concat(new[] { data ?? Data(api[0]) }).ToArray());
            // This runs after the server's arguments are built, so the server still gets the right
            // secret and only the executer gets the replacement.
            if (secret != null) credentials[credentials.Length - 1] = secret;
            var labels = Constants.dbTypeLabels[dbType];
            var options = new Dictionary<string, string> { { labels[0], "http://127.0.0.1:" + port + api[1] } };
            // labels[0] takes the URL and credential i goes to labels[i + 1]. The entry with four
            // credentials therefore fills labels 1 to 4.
            for (int i = 0; i < credentials.Length; i++) options[labels[i + 1]] = credentials[i];
            // Only this type gets a Parameters option, and it is set even when empty.
            if (dbType == "Illuminate") options["Parameters"] = parameters;
            var executer = QueryExecuter.getQueryExecuter(options, dbType + " District", dbType, false, false);
            // With internalLog off, the test reads log lines only through forwardEvent.
            executer.log.internalLog = false;
            executer.log.forwardEvent = line => logged.Add(line);
            return executer;
        }

        /// <summary>The header line, then the data lines sorted.</summary>
        private static string[] Sorted(IEnumerable<string> lines)
        {
            // ToList enumerates the lines once for both Take and Skip.
            var all = lines.ToList();
            return all.Take(1).Concat(all.Skip(1).OrderBy(l => l, StringComparer.Ordinal)).ToArray();
        }

        private static string[] FileLines(string file)
        {
            // CRLF becomes LF and trailing newlines are dropped before splitting, so no empty last
            // line enters the sort.
            return Sorted(File.ReadAllText(file).Replace("\r\n", "\n").TrimEnd('\n').Split('\n'));
        }

        /// <summary>executeQuery's answer as lines: its pages (lists of rows), or the rows themselves.</summary>
        private static string[] QueryLines(IEnumerable<object> answer)
        {
            // An answer may be a list of pages or a list of rows. An object[] item counts as one
            // row, and any other item is enumerated as a page of rows. For example, one page
            // holding a header and two rows gives three lines.
            var rows = answer.SelectMany(item => item is object[] ? new[] { item } : ((IEnumerable)item).Cast<object>());
            // Convert.ToString turns null into an empty string, so missing values appear as empty
            // fields between commas.
            return Sorted(rows.Select(row => string.Join(",", ((object[])row).Select(Convert.ToString))));
        }

        private static void AssertFirstLines(string what, string[] lines, string header, string firstRow)
        {
            // At least a header and one row are required, so an export that writes only its header
            // fails with the export's name in the message.
            Assert.True(lines.Length > 1, what + ": no rows");
            Assert.Equal(header, lines[0]);
            // A row ending in … is compared only up to that mark, so the fields after it may hold
            // anything.
            if (firstRow.EndsWith("…"))
                Assert.True(lines[1].StartsWith(firstRow.TrimEnd('…')), what + ": " + lines[1]);
            else
                Assert.Equal(firstRow, lines[1]);
        }

        private void AssertExports(string dbType, Dictionary<string, string[]> expected, string value = "")
        {
            // This folder is made before Executer creates the data copy, so it becomes folders[0],
            // where a test can read the written files afterwards.
            string folder = NewFolder();
            var executer = Executer(dbType, out HttpServer server);
            using (server)
            {
                // All exports in the dictionary share one server and one executer, and each gets
                // the same value.
                foreach (var export in expected)
                {
                    string output = Path.Combine(folder, export.Key + ".csv");
                    // executeQueryAndCreateFile must return the path it wrote to, which must be
                    // the one it was given.
                    Assert.Equal(output, executer.executeQueryAndCreateFile(export.Key, value, output));
                    AssertFirstLines(export.Key, FileLines(output), export.Value[0], export.Value[1]);
                }
            }
        }

        [Theory]
        [InlineData("eSchoolPlus-API", "Connection is working.", "Could not connect.  Please verify your credentials are correct.")]
        [InlineData("Illuminate", "Connection is working.", "Could not connect.  Please verify your credentials are correct.")]
        [InlineData("InformationNow-API", "Connection is working", "Error: Didn't recieve token. Check client Id, client secret, and URL")]
        public void TestConnection_LogsSuccessWithTheRightSecretAndTheFailureTextWithAWrongOne(string dbType, string success, string failure)
        {
            // "wrong" replaces the executer's last credential, while null keeps the credential the
            // server expects, so the second round must succeed.
            foreach (var secret in new[] { "wrong", null })
            {
                // Clearing the list first lets each round's assertion see only its own log line.
                logged.Clear();
                var executer = Executer(dbType, out HttpServer server, secret);
                using (server)
                    executer.testConnection();
                Assert.Equal(new[] { secret == null ? success : failure }, logged);
            }
        }

        [Fact]
        public void ESchoolPlusExports_WriteTheirRows()
        {
            AssertExports("eSchoolPlus-API", new Dictionary<string, string[]>
            {
                { "Organization", new[] { "organizationid,organizationinternalID,name,type,address,state,phoneNumber", "101,S1,Lincoln High,HIGH,123 sample road,VA,555-0101" } },
                { "Students", new[] { "organizationid,studentid,studentinternalID,webLoginID,firstName,lastName,middleName,gradeLevel,gender,preferredLanguage1ID,primaryphoneNumber1,emailAddress,nextYearOrg,nextYearGradeLevel",
                    ",1003,U3,,Cy,Diaz,,05,,,,,," } },
                { "Staff", new[] { "organizationid,teacherid,teacherinternalID,webLoginID,firstName,lastName,middleName,emailAddress,roleid", "101,501,T1,jsmith,Jo,Smith,Q,jo@example.org,8" } },
                { "Parents", new[] { "organizationid,parentid,studentid,firstName,lastName,Relationship,webLoginID,primaryphoneNumber,homephoneNumber,workphoneNumber,workphoneNumber2,mobilephoneNumber,mobilephoneNumber2,mobilephoneNumber3,smsNumber,smsNumber2,smsNumber3,otherphoneNumber1,emailAddress,preferredLanguage1ID,address1,city,state,zip",
                    "101,C1,1001,María,Lee,M,mlee,,555-1000,555-1002,,555-1001,,,555-1001,,,,mary@example.org,EN,12 N Oak St 4,Town,VA,22000" } },
                { "Contacts", new[] { "organizationid,parentid,studentid,firstName,lastName,webLoginID,primaryphoneNumber,homephoneNumber,workphoneNumber,mobilephoneNumber,mobilephoneNumber2,smsNumber,smsNumber2,emailAddress",
                    "101,C3,1001,Gus,Lee,,,,,,555-3000,,555-3000,gus@example.org" } },
                { "Attendance", new[] { "organizationid,studentid,date,category,description,period", "101,1001,2026-09-14,ABS,Absent,1" } },
                { "Terms", new[] { "organizationid,termid,name,startDate,endDate", "101,A1,Term 1,2026-08-20,2027-01-15" } },
                { "Daily Attendance", new[] { "organizationid,studentid,date,category,description,period", "102,1002," + Today + ",TAR,Tardy,1" } },
                { "Courses", new[] { "organizationid,courseid,name", "101,ENG9,English 9" } },
                { "Sections", new[] { "organizationid,sectionid,courseid,teacherinternalID,period,room", "101,CS1,ENG9,T1-1,1-2,R12" } },
                { "Schedule", new[] { "organizationid,sectionid,studentid,startDate,endDate", ",CS1,1001,2026-09-01," } },
                { "Bus Routes", new[] { "organizationid,studentid,busid,routeType,stopDescription,dropOffTime,pickUpTime", ",,8,AM,Elm St,07:20," } },
                { "Assignments", new[] { "organizationid,assignmentid,sectionid,type,description,dueDate,assignedDate,possible", "101,LI1,CL1,Homework,Essay 1,2026-09-20,2026-09-10,8" } },
                { "Assignment Scores", new[] { "organizationid,assignmentid,sectionid,studentid,percent,grade,points", "101,LI1,CL1,1001,87.50,,7" } },
            });
            // Further rows, in the files written above (in the test's first folder): the district, a section with no
            // teacher after one with, a known student's bus route, attendance of a student not in the student list,
            // students and a schedule at a known school.
            foreach (var row in new Dictionary<string, string> { { "Organization", "9,D1,Test District,DISTRICT,,VA,555-0100" },
                { "Students", "101,1001,U1,alee,Ann,Lee,M,09,F,EN,555-2000,ann@example.org,101,10" }, { "Schedule", "101,CS1,1001,2026-08-20,2027-06-10" },
                { "Sections", "101,CS2,ART9,,3,R20" }, { "Bus Routes", "101,1001,7,AM,Oak St,07:15," }, { "Attendance", "102,,2026-09-15,ABS,Absent,1" } })
                Assert.Contains(row.Value, FileLines(Path.Combine(folders[0], row.Key + ".csv")));
            // A page that does not parse (a course with a null date) fails the export instead of leaving its rows out.
            string data = Data("eschoolplus");
            // Overwrites the data copy's courses.json with a course whose dateLastModified is
            // null, the page that must make the export fail.
            File.WriteAllText(Path.Combine(data, "oneroster", "courses.json"), "{\"courses\":[{\"sourcedId\":\"C-ART9\",\"dateLastModified\":null,\"title\":\"Art 9\",\"courseCode\":\"ART9\",\"org\":{\"sourcedId\":\"S1\"}}]}");
            // Passing data uses the edited copy instead of a fresh one.
            var executer = Executer("eSchoolPlus-API", out HttpServer server, data: data);
            using (server)
                Assert.ThrowsAny<Exception>(() => executer.executeQueryAndCreateFile("Courses", "", Path.Combine(data, "Courses.csv")));
        }

        [Fact]
        public void ESchoolPlusLiveQueries_AnswerAttendanceAndAssignments()
        {
            var executer = Executer("eSchoolPlus-API", out HttpServer server);
            using (server)
            {
                // One row per attendance date: the student's two period absences of 2026-09-14 give one.
                var attendance = QueryLines(executer.executeQuery("{'type':'Attendance','studentid':'1001','organizationid':'101'}"));
                AssertFirstLines("Attendance", attendance, "organizationid,studentid,date,category,description", "101,1001,2026-09-14,ABS,Absent");
                // A header and a single row.
                Assert.Equal(2, attendance.Length);
                // A page of rows, as the service's live handler reads it.
                Assert.IsType<List<object>>(executer.executeQuery("{'type':'Attendance','studentid':'1001'}").Single());
                // Without a student, the assignment row leaves the points, student and grade
                // fields empty.
                AssertFirstLines("Assignments", QueryLines(executer.executeQuery("{'type':'Assignments'}")),
                    "assignmentid,description,type,sectionid,assignedDate,dueDate,possible,points,studentinternalID,grade,weight", "LI1,Essay 1,Homework,CL1,2026-09-10,2026-09-20,8,,,,");
            }
        }

        [Fact]
        public void IlluminateExports_WriteTheirRows()
        {
            // Header lists with an empty name in them, as in Assignments and Attendance Codes, are
            // compared as written.
            AssertExports("Illuminate", new Dictionary<string, string[]>
            {
                { "Students", new[] { "organizationid,studentid,firstName,lastName,middleName,gradeLevel,preferredLanguage1ID,gender,birthDate,emailAddress,webLoginID,address1,address2,city,state,postalCode,phoneNumber,mobilephoneNumber,smsphoneNumber,language_fluency,correspondanceLanguage",
                    "1,4013341,Ann,Peña,M,9,English,F,2011-05-01,ann@example.org,alee,12 Oak St,Apt 4,Town,VA,22000,555-1000,555-1001,555-1001,EO,English" } },
                { "Organization", new[] { "sitecode,organizationparentID,stateid,organizationid,name,address1,address2,city,state,zip,type", "AES,0,VA-102,2,Adams Elementary,2 Elm St,,Town,VA,22001,Elementary" } },
                { "Today's Attendance", new[] { "category,description,date,organizationid,studentid", "A,Absent," + Today + ",1,4013341" } },
                { "Today's Period Attendance", new[] { "category,description,date,organizationid,studentid,sectioninternalID,timeblocks", "T,Tardy," + Today + ",2,5000002,S200,2" } },
                { "Full Attendance", new[] { "category,description,date,organizationid,studentid,sectionid", "A,Absent,2026-09-15,1,4013341…" } },
                { "Full Period Attendance", new[] { "category,description,date,organizationid,studentid,sectioninternalID", "A,Absent,2026-09-15,1,4013341,S100" } },
                { "Parents", new[] { "organizationid,parentid,studentid,firstName,middleName,lastName,preferredLanguage1ID,emailAddress,phoneNumber1,phoneNumber2,phoneNumber3,mobilephoneNumber1,moblephoneNumber2,workphoneNumber1,workphoneNumber2,address1,address2,city,state,zip,residesWith,legal_guardian,emergency_contact,primary,smsNumber,smsNumber2",
                    "1,P1,4013341,Mary,,Lee,EN,mary@example.org,555-1000,555-1000,,555-1001,,555-1002,,12 Oak St,Apt 4,Town,VA,22000,t,t,t,t,555-1001," } },
                { "ParentLogins", new[] { "parentid,login", "P1,mlee" } },
                { "Courses", new[] { "organizationid,courseid,name,longname,description,active,credits,courseinternalID,special_ed", "1,C1,English 9,English 9 Honors,Ninth grade English,t,1,ENG9,f" } },
                { "Terms", new[] { "organizationid,termid,number,name,startDate,endDate", "1,T1,1,Year,2026-09-14,2026-09-18" } },
                { "Staff", new[] { "organizationid,teacherinternalID,teacherid,firstName,middleName,lastName,phoneNumber,phoneNumber2,emailAddress,emailAddress2,webLoginID,address1,city,state,postalCode,jobTitle,roleName,active,roleid",
                    "1,21,E21,Jo,Q,Smith,555-5000,,jo@example.org,,jsmith,5 Pine St,Town,VA,22000,Teacher,Teacher,t,8…" } },
                { "Section", new[] { "organizationid,sectionid,courseid,termID,teacherinternalID,sectioninternalID,period,room", "1,S100,C1,T1,21,S100,1,101" } },
                { "Schedules", new[] { "organizationid,studentid,sectioninternalID,startDate,endDate", "1,4013341,S100,2026-09-14,2026-09-18" } },
                // Every student's scores, not only those of student 4013341.
                { "Assignments", new[] { "organizationid,studentid,sectioninternalID,description,type,missing,,points,possible,percent,turnedInDate,grade,assignmentid",
                    "1,3000003,S100,Essay 1,Homework,f,f,6,8,75,2026-09-20,C,Essay 1_S100" } },
                { "Attendance Codes", new[] { "category,,description,excused,extreme,present,reconciled,suspension,tardy,truancy,verified,precedence", "A,A,Absent,False,False,False,True,False,False,True,True,1" } },
                { "Grades", new[] { "organizationid,studentid,overallGrade,percent,points,possible,sectioninternalID,termid", "1,4013341,A-,91,91,100,S100,T1" } },
            });
        }

        [Fact]
        public void IlluminateLiveQueries_AnswerGradesAndAttendance()
        {
            var executer = Executer("Illuminate", out HttpServer server);
            using (server)
            {
                AssertFirstLines("Grades", QueryLines(executer.executeQuery("{'type':'Grades','studentid':'4013341','organizationid':'1'}")),
                    "overallGrade,percent,sectionid,termName", "A-,91,S100,Year");
                // The days of the terms are asked one by one; the absence of 2026-09-15 comes once.
                var attendance = QueryLines(executer.executeQuery("{'type':'Attendance','studentid':'4013341','organizationid':'1'}"));
                // The date appears in the invariant culture's general date and time form, since
                // the constructor switched cultures before the executer wrote it.
                AssertFirstLines("Attendance", attendance, "organizationid,studentid,date,category,description,sectionid", "1,4013341,09/15/2026 00:00:00,A,Absent,");
                // A header and one row: asking day by day must not repeat the absence.
                Assert.Equal(2, attendance.Length);
            }
        }

        [Fact]
        public void IlluminateParameters_AskForTheDateEachCodeAndEachSite()
        {
            // date, codes and bySite: one request per code and site, for 2026-09-15 rather than today. Requests that
            // already name a site (the parents of each site, the terms of the student's site) are not split again.
            var executer = Executer("Illuminate", out HttpServer server, parameters: "date=2026-09-15;codes=A,T;bySite=y");
            string output = Path.Combine(NewFolder(), "today.csv"), parents = Path.Combine(NewFolder(), "parents.csv");
            using (server)
            {
                executer.executeQueryAndCreateFile("Today's Attendance", "", output);
                executer.executeQueryAndCreateFile("Parents", "", parents);
                // A header and one grade row, the same count as without parameters.
                Assert.Equal(2, QueryLines(executer.executeQuery("{'type':'Grades','studentid':'4013341','organizationid':'1'}")).Length);
            }
            // Only the A-coded absence of the given date is written, as one row below the header.
            Assert.Equal(new[] { "category,description,date,organizationid,studentid", "A,Absent,2026-09-15,1,4013341" }, FileLines(output));
            // A header and one parent row: requests that already name a site are not split per
            // site, so no row is duplicated.
            Assert.Equal(2, FileLines(parents).Length);
        }

        [Fact]
        public void IlluminateExport_ReadsEveryPage()
        {
            string data = Data("illuminate");
            // 2001 terms, all at site 1, so the export must follow the pages to the end to write
            // them all.
            File.WriteAllText(Path.Combine(data, "terms.json"), "[" + string.Join(",", Enumerable.Range(1, 2001).Select(n =>
                "{\"term_id\":\"" + n + "\",\"site_id\":\"1\",\"term_name\":\"T\",\"start_date\":\"2026-09-14\",\"end_date\":\"2026-09-18\"}")) + "]");
            string output = Path.Combine(data, "terms.csv");
            var executer = Executer("Illuminate", out HttpServer server, data: data);
            using (server)
                executer.executeQueryAndCreateFile("Terms", "", output);
            // Field 1 is termid. Sorted numerically, the ids must run from 1 to 2001, each exactly
            // once.
            Assert.Equal(Enumerable.Range(1, 2001), File.ReadAllLines(output).Skip(1).Select(l => int.Parse(l.Split(',')[1])).OrderBy(n => n));
        }

        [Fact]
        public void InformationNowExports_WriteTheirRowsAndPhotos()
        {
            // The value "languages" is passed to every export in the list.
            AssertExports("InformationNow-API", new Dictionary<string, string[]>
            {
                { "Organization", new[] { "organizationid,organizationinternalID,name,type,address1,address2,city,state,zip,phoneNumber", "101,1,Lincoln High School,HIGH,,,,,," } },
                { "Language Codes", new[] { "language code,name,id", "en,English,5" } },
                { "Student", new[] { "organizationid,organizationinternalID,studentid,studentinternalID,webLoginID,firstName,lastName,middleName,gender,birthDate,gradeLevel,gradYear,preferredLanguage1ID,address1,address2,city,state,zip,phoneNumbers,emailAddresses,extras",
                    "101,,1001,7,alee,Ann,Lee,,F,05/01/2011 00:00:00,09,,5,12 Oak St,Apt 4,Town,Virginia,22000,\"{\"\"primary\"\":[\"\"555-1000\"\"],\"\"home\"\":[\"\"555-1000\"\"],\"\"work\"\":[],\"\"mobile\"\":[\"\"555-1001\"\"],\"\"other\"\":[],\"\"sms\"\":[\"\"555-1001\"\"]}\"," +
                    "\"{\"\"primary\"\":[\"\"ann@example.org\"\"]}\",\"{\"\"otherID\"\":\"\"ST7\"\",\"\"alternateStudentID\"\":\"\"ALT7\"\"}\"" } },
                { "Parent", new[] { "organizationid,studentid,studentinternalID,parentid,roleid,webLoginID,firstName,lastName,middleName,gender,birthDate,preferredLanguage1ID,address1,address2,city,state,zip,phoneNumbers,emailAddresses,extras",
                    "101,1001,7,30,…" } },
                { "Contacts", new[] { "organizationid,studentid,studentinternalID,parentid,firstName,lastName,middleName,gender,birthDate,preferredLanguage1ID,address1,address2,city,state,zip,phoneNumbers,emailAddresses,extras",
                    "101,1001,7,31,Gus,Lee,,M,07/08/1950 00:00:00,6,9 Elm St,,Town,Virginia,22000,…" } },
                // Staff 41, listed first, has no user account; staff 40 still gets its login.
                { "Staff", new[] { "organizationid,organizationinternalID,teacherid,teacherinternalID,roleid,title,webLoginID,firstName,lastName,middleName,gender,birthDate,preferredLanguage1ID,address1,address2,city,state,zip,directoryPhoneNumber,directoryEmailAddress,phoneNumbers,emailAddresses,extras",
                    "101,,40,A40,8,Teacher,jsmith,Jo,Smith,,M,01/02/1975 00:00:00,,5 Pine St,,Town,Virginia,22000,,,…" } },
                { "CourseSection", new[] { "organizationid,courseid,coursename,sectionid,period,number,teacherinternalID,room,termid", "101,600,English 9,500,1st,ENG9-1,40,101,900" } },
                { "Schedule", new[] { "organizationid,studentinternalID,sectionid,startDate,endDate", "101,7,500,2026-08-20,2027-06-10" } },
                { "Period Attendance", new[] { "organizationid,studentinternalID,sectionid,date,category,description,isExcused,note,period", "101,7,500," + Today + "T00:00:00,UA,Unexcused Absence,False,,1st" } },
                { "Daily Attendance", new[] { "organizationid,studentinternalID,,date,category,description,isExcused,note,", "102,8,," + Today + "T00:00:00,T,Tardy,True,Bus late…" } },
                { "Groups", new[] { "organizationid,studentid,groupid,groupname", "101,ST7,55,Robotics" } },
                { "Terms", new[] { "organizationid,termid,name,startDate,endDate", "101,1100,Quarter 1,08/20/2026 00:00:00,10/30/2026 00:00:00" } },
                { "Attendance History", new[] { "organizationid,studentinternalID,sectionid,date,category,description", "101,7,0,2026-09-15T00:00:00,UA,Unexcused Absence" } },
                { "Assignments", new[] { "assignmentid,description", "1099,P1" } },
                { "Grades", new[] { "organizationid,studentid,sectionid,percent,overallGrade,termid", "101,1001,500,93.5,A,1100" } },
            }, "languages");

            // Photos go to a Photos folder beside the output file, one <student id>.jpg each.
            string folder = NewFolder();
            // A new executer over a new data copy. The photos go beside the given output file, not
            // into the export folder above.
            var executer = Executer("InformationNow-API", out HttpServer server);
            using (server)
                Assert.Equal("OK", executer.executeQueryAndCreateFile("Photos", "", Path.Combine(folder, "photos.csv")));
            // Student 7's photo must hold exactly these bytes; for student 8 only the file's
            // existence is checked.
            Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 7, 0xFF, 0xD9 }, File.ReadAllBytes(Path.Combine(folder, "Photos", "7.jpg")));
            Assert.True(File.Exists(Path.Combine(folder, "Photos", "8.jpg")));
        }

        [Fact]
        public void InformationNowLiveQueries_AnswerAttendanceAndSisCentralObjects()
        {
            var executer = Executer("InformationNow-API", out HttpServer server);
            using (server)
            {
                AssertFirstLines("Attendance", QueryLines(executer.executeQuery("{'type':'Attendance','studentID':'7'}")),
                    "organizationid,studentinternalID,sectionid,date,category,description", "101,7,,2026-09-15T00:00:00,UA,Unexcused Absence");
                // With true, executeQuery answers typed objects in a single page. Single fails if
                // more than one page comes back.
                Func<string, List<object>> sisCentral = type => executer.executeQuery("{'type':'" + type + "'}", true).Cast<List<object>>().Single();

                // Ordering by sourcedId keeps the assertion independent of the order in which the
                // server lists students.
                var students = sisCentral("student").Cast<Person>().OrderBy(p => p.sourcedId.sourcedId).ToList();
                Assert.Equal(new[] { "1001 Ann Lee 09", "1002 Ben Cho 03" },
                    students.Select(p => p.sourcedId.sourcedId + " " + p.names["full"].first + " " + p.names["full"].last + " " + p.demographics["primary"]._grade));
                Assert.Equal("12 Oak St", students[0].addresses["homePrimary"].nonfieldedStreetAddress1);
                Assert.Equal(new[] { "S40 Jo", "S41 Kim" },
                    sisCentral("staff").Cast<Person>().Select(p => p.sourcedId.sourcedId + " " + p.names["full"].first).OrderBy(s => s));
                Assert.Equal(new[] { "101 500 English 9 101 2026-08-20", "102 501 Reading 3 B2 2026-08-21" },
                    sisCentral("courses").Cast<CourseSection>().Select(c => c.sourcedId.refAgentInstanceId + " " + c.sourcedId.sourcedId + " " + c.title + " " + c.location + " " + c.timeFrame[0].begin).OrderBy(s => s));
                var schedule = sisCentral("schedule").Cast<Membership>().ToList();
                // Only the learner with the lowest person id is checked field by field.
                var learner = schedule.Where(m => m.member.role[0].roleType == "learner").OrderBy(m => m.member.personSourcedId.sourcedId).First();
                Assert.Equal("101 500 1001 2026-08-20", learner.collectionSourcedId.refAgentInstanceId + " " + learner.collectionSourcedId.sourcedId + " "
                    + learner.member.personSourcedId.sourcedId + " " + learner.member.role[0].timeFrame.begin);
                // Instructors belong to the same sections (by section Id) as the learners.
                Assert.Equal(new[] { "500", "501" }, schedule.Where(m => m.member.role[0].roleType == "instructor").Select(m => m.collectionSourcedId.sourcedId).OrderBy(s => s));
            }
        }
    }
}
