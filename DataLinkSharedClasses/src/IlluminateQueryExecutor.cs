/*
 * Pulls records from a school information system's REST API and turns them into object[] rows with
 * a header row first. The rows are either yielded in memory for one student or written through
 * createFile as export files. Each case copies the shared request template, sets a URL and then
 * filters, and queues the copies for getJsonResponses. That method sends up to five at a time on
 * their own threads, fans out further pages from page 1, and returns the records gathered plus the
 * requests still unsent, so callers loop until the queue is empty. The constructor's run date,
 * flag codes and per-site switch shape every request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Security;
using System.Globalization;
using System.Text;
using System.Diagnostics;

namespace DataLinkSharedClasses
{
    /// <summary>
    /// Connector for the school information system API. The optional parameter string sets a date,
    /// attendance flag codes, and whether requests are split per site.
    /// </summary>
    [System.SerializableAttribute()]
    public class IlluminateQueryExecutor : QueryExecuter
    {
        /// <summary>
        /// Shared template holding the four keys. Helpers copy it with getCopy and then call
        /// setURL, which clears any filter an earlier case left on it. Several cases instead set a
        /// URL and filters on the template directly and queue the template itself, so it is also
        /// sent and its result field overwritten.
        /// </summary>
        private APIRequest request;
        /// <summary>
        /// Base address of the API. Each endpoint is this value followed by a path such as
        /// /Api/Sites, and getURL adds the query string after that.
        /// </summary>
        private string url;
        /// <summary>
        /// Holds default(DateTime) unless a date pair was parsed. The code compares it with new
        /// DateTime(), which is the same value, to decide whether to add a date filter or fall back
        /// to today.
        /// </summary>
        private DateTime dateToRun;
        /// <summary>
        /// Comma-separated flag codes from the codes pair. While this is empty, the attendance
        /// cases send one request covering all flags instead of one request per code.
        /// </summary>
        private string filterCodes = "";
        /// <summary>
        /// When true, the helpers and several export cases multiply their requests into one per
        /// site through addSiteToRequests.
        /// </summary>
        private bool bySite = false;

        /// <summary>
        /// parameters is a semicolon-separated list of name=value pairs: date=yyyy-MM-dd,
        /// codes=a,b,c, and bySite=y. Names it does not know are ignored. A pair with no '=' throws
        /// IndexOutOfRangeException.
        /// </summary>
        public IlluminateQueryExecutor(string urlIn, string consumerKeyIn, string consumerSecretIn, string userKeyIn, string userSecretIn, string parameters)
        {

            // A null parameter string passes this test and throws NullReferenceException at Split
            // below. An empty string leaves every setting at its default.
            if (parameters != "")
            {
                // For example date=2024-03-15;codes=x,y;bySite=y gives three pairs. A trailing
                // semicolon gives an empty last pair, which has no '=' and so throws at the index
                // below.
                string[] parametersIn = parameters.Split(';');
                foreach (string param in parametersIn)
                {
                    // Only the text between the first and second '=' becomes the value, so
                    // codes=x=y reads x and drops the rest.
                    string name = param.Split('=')[0];
                    string val = param.Split('=')[1];
                    // Names are matched exactly and by case, so Date or BYSITE fall through and
                    // are ignored like any unknown name.
                    switch (name)
                    {
                        case "date":
                            // 2024-03-15 splits into 2024, 03 and 15, giving 15 March 2024.
                            // Leading zeros are fine because Convert.ToInt32 reads 03 as 3.
                            string[] dates = val.Split('-');
                            // The date has to be year-month-day split on '-'; anything else throws
                            // a format or range exception here.
                            this.dateToRun = new DateTime(Convert.ToInt32(dates[0]), Convert.ToInt32(dates[1]), Convert.ToInt32(dates[2]));
                            break;
                        case "codes":
                            this.filterCodes = val;
                            break;
                        case "bySite":
                            // Only the exact value y sets the flag; Y, yes or n all leave it
                            // false.
                            if (val == "y") this.bySite = true;
                            break;
                    }
                }
            }
            this.url = urlIn;
            // The template is built last and carries only the keys. Its URL and filters are set by
            // later calls.
            this.request = new APIRequest(consumerKeyIn, consumerSecretIn, userKeyIn, userSecretIn);
        }

        /// <summary>
        /// Checks the credentials by fetching sites on a copy, so the template keeps its state. It
        /// logs success only when at least one site comes back.
        /// </summary>
        public override void testConnection()
        {
            APIRequest test = request.getCopy();
            test.setURL(url + "/Api/Sites");
            // Called directly rather than on a thread, so result is already filled in when this
            // returns.
            test.sendRequest();
            // Sites come from one unpaged call; a refused or failed call leaves a body that is not a
            // list, which reaches the failure message.
            List<Site> sites = deserializeJson<List<Site>>(test.result);
            if(sites != null && sites.Count() > 0)
            {
                log.writeLog("Connection is working.", false);
            } else
            {
                log.writeLog("Could not connect.  Please verify your credentials are correct.", false);
            }
        }
        /// <summary>
        /// Requests carry their own keys and each one is sent by its own sendRequest call, so there
        /// is nothing to open or close here.
        /// </summary>
        public override void openConnection()
        {
        }

        public override void closeConnection()
        {
        }

        /// <summary>
        /// Per-student lookup. input is a JSON object with studentid, organizationid and type. It
        /// yields a single list whose first row is the header row.
        /// </summary>
        public override IEnumerable<object> executeQuery(string input, bool sisC = false)
        {
            // This is an iterator: nothing below runs, and no request is sent, until the caller
            // starts enumerating it. At that point a single list is yielded.
            Dictionary<string, string> valuesDict = deserializeJson<Dictionary<string, string>>(input);
            Queue<APIRequest> requestsToSend = new Queue<APIRequest>();
            // All three keys must be present in the input JSON, or the dictionary lookup throws
            // KeyNotFoundException before any request is made.
            string studentid = valuesDict["studentid"];
            string org = valuesDict["organizationid"];
            string type = valuesDict["type"];
            // Terms are fetched for every type of lookup, even those that do not use them.
            List<Term> terms = getTerms(org);
            List<object[]> results = new List<object[]>();
           // A type other than the three handled leaves results empty, so the caller gets one
           // empty list with no header row.
           switch (type)
           {
                case "Grades":
                    // Holds only the current batch of grades. Matching rows go straight into
                    // results, so nothing here needs to outlive a pass.
                    List<Grades> grades = new List<Grades>();
                    // The shared request is changed in place; setURL clears the filters it held
                    // before.
                    request.setURL(url + "/Api/GradebookOverallScoresWithSection");
                    request.setStudentID(studentid);
                    requestsToSend.Enqueue(request);
                    // The header is added before any data so it is element 0 of the yielded list.
                    results.Add(new object[] { "overallGrade", "percent", "sectionid", "termName" });
                    while (requestsToSend.Count > 0)
                    {
                        // getJsonResponses may return early with more requests queued; grades
                        // is cleared after each pass, so each grade is walked once.
                        var response = getJsonResponses<Grades>(requestsToSend, true, 10000);
                        grades.AddRange(response.Item1);
                        requestsToSend = response.Item2;
                        // A grade goes into results once for each term whose start and end dates
                        // both equal its timeframe dates; the dates must be year-month-day with
                        // '-'.
                        foreach (Grades grade in grades)
                        {
                            // Grades with neither a percent nor a mark are skipped.
                            if (grade.percentage == null && grade.mark == null) continue;
                            // Set inside the match and used at once, so each matching term writes
                            // its own name on its own row.
                            string termName = "";
                            foreach (Term t in terms)
                            {
                                // All four dates are parsed again for every grade and term pair,
                                // so n grades and m terms cost 4nm parses.
                                string[] values = t.end_date.Split('-');
                                DateTime termEndDate = new DateTime(Convert.ToInt32(values[0]), Convert.ToInt32(values[1]), Convert.ToInt32(values[2]));
                                values = t.start_date.Split('-');
                                DateTime termStartDate = new DateTime(Convert.ToInt32(values[0]), Convert.ToInt32(values[1]), Convert.ToInt32(values[2]));
                                values = grade.timeframe_end_date.Split('-');
                                DateTime gradeEndDate = new DateTime(Convert.ToInt32(values[0]), Convert.ToInt32(values[1]), Convert.ToInt32(values[2]));
                                values = grade.timeframe_start_date.Split('-');
                                DateTime gradeStartDate = new DateTime(Convert.ToInt32(values[0]), Convert.ToInt32(values[1]), Convert.ToInt32(values[2]));
                                // A term from 2024-01-08 to 2024-03-22 matches only a grade whose
                                // timeframe is exactly those two days. A timeframe ending
                                // 2024-03-21 matches no term, and that grade gives no row.
                                if (termEndDate == gradeEndDate && termStartDate == gradeStartDate)
                                {
                                    termName = t.term_name;
                                    // Columns follow the header: mark goes in overallGrade, then
                                    // percentage, section id and the term name.
                                    results.Add(new object[] { grade.mark, grade.percentage, grade.section_id, termName });
                                }
                            }
                        }
                        grades.Clear();
                    }
                    break;
                // Only the header row is set up for this type; the request is queued but never
                // sent, so the lookup returns just the header.
                case "Assignments":
                    results.Add(new object[] {"organizationid", "assignmentid", "sectionid", "studentid", "points","type","inactive",
                                                "possible", "dueDate", "assignedDate", "description","comments","weight" });
                    request.setURL(url + "/Api/GradebookScoresWithSection");
                    request.setStudentID(studentid);
                    requestsToSend.Enqueue(request);
                    break;
                case "Attendance":
                    // The header comes first; the day loop below adds the data rows after it.
                    results.Add(new object[] { "organizationid", "studentid", "date", "category", "description", "sectionid" });
                    List<Attendance> liveAttend = new List<Attendance>();
                    // Both start at DateTime.MinValue. The term loop treats that value as an unset
                    // start, while the end simply takes any later date.
                    DateTime requestDate = new DateTime();
                    DateTime lastDate = new DateTime();
                    // Unlike the call above, this getTerms is not limited to the organization, so
                    // the date range covers every site's terms.
                    List<Term> liveTerms = getTerms();
                    foreach (Term term in liveTerms)
                    {
                        string[] splitStartDate = term.start_date.Split('-');
                        string[] splitEndDate = term.end_date.Split('-');
                        DateTime firstDay = new DateTime(Convert.ToInt32(splitStartDate[0]), Convert.ToInt32(splitStartDate[1]), Convert.ToInt32(splitStartDate[2]));
                        DateTime lastDay = new DateTime(Convert.ToInt32(splitEndDate[0]), Convert.ToInt32(splitEndDate[1]), Convert.ToInt32(splitEndDate[2]));
                        // Finds the earliest start and latest end over all terms; an empty term
                        // list leaves both at MinValue, so the day loop below runs once.
                        if (requestDate == DateTime.MinValue) requestDate = firstDay;
                        else if (requestDate > firstDay) requestDate = firstDay;
                        // Terms from 2023-08-14 to 2023-12-20 and from 2024-01-08 to 2024-06-07
                        // give one range from 2023-08-14 to 2024-06-07. That range includes the
                        // gap between the two terms.
                        if (lastDate < lastDay) lastDate = lastDay;
                    }
                    requestsToSend = new Queue<APIRequest>();
                    // Days after today are never requested.
                    if(DateTime.Today < lastDate)
                    {
                        lastDate = DateTime.Today;
                    }
                    while (requestDate <= lastDate)
                    {
                        // Saturday jumps straight to Monday. Sunday is never reached from a
                        // weekday start, but a term that starts on a Sunday sends a Sunday
                        // request.
                        if (requestDate.DayOfWeek == DayOfWeek.Saturday)
                        {
                            requestDate = requestDate.AddDays(2);
                            continue;
                        }
                        // A fresh copy is made for each day, so each request has its own result
                        // field and can be sent on its own thread.
                        APIRequest tempRequest = request.getCopy();
                        tempRequest.setURL(url + "/Api/Attendance/Daily");
                        tempRequest.setDate(requestDate);
                        tempRequest.setStudentID(studentid);
                        // Page 1 is set explicitly because getJsonResponses fans out the later
                        // pages only from a page 1 reply.
                        tempRequest.setPageNum(1);
                        requestsToSend.Enqueue(tempRequest);
                        requestDate = requestDate.AddDays(1);
                        // With bySite, each day's single request becomes one per site, which costs
                        // a /Api/Sites call every day.
                        if (bySite)
                        {
                            requestsToSend = addSiteToRequests(requestsToSend);
                        }
                        // Each day's requests are drained before the next day is built, so at most
                        // one day's requests are in flight at a time.
                        while (requestsToSend.Count > 0)
                        {
                            var response = getJsonResponses<Attendance>(requestsToSend, false, 1000);
                            liveAttend.AddRange(response.Item1);
                            requestsToSend = response.Item2;
                            // liveAttend is cleared after each pass, so each batch's rows are
                            // added once.
                            foreach (Attendance attendanceAndContact in liveAttend)
                            {
                                // ParseExact uses the invariant culture. A date not in yyyy-MM-dd
                                // form throws FormatException and ends the enumeration.
                                DateTime attendanceDate = DateTime.ParseExact(attendanceAndContact.date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                                // Rows flagged "+" are left out. Daily rows have no section, so
                                // sectionid is empty.
                                if (attendanceAndContact.flag_code != "+")
                                {
                                    results.Add(new object[] { attendanceAndContact.site_id, attendanceAndContact.district_student_id, 
                                        attendanceDate, attendanceAndContact.flag_code, attendanceAndContact.flag_title, ""});
                                }
                            }
                            liveAttend.Clear();
                        }
                        requestsToSend.Clear();
                    }
                    // The queue is always empty by now, so the count logged here is 0.
                    log.writeLog("Finished creating requests. There are " + requestsToSend.Count + " total");
                    break;
                default:
                    break;
            }
            // A copy of results is yielded. Each element is an object[] row, with the header
            // first.
            yield return new List<object>(results);
        }
        /// <summary>
        /// Builds one staged export file named by name and returns the staging file name from
        /// createFile. It returns "" if nothing was written or students or sites could not be
        /// loaded.
        /// </summary>
        public override string executeQueryAndCreateFile(string name, string value, string outputFileName)
        {
            // Stays empty when name matches no case. Otherwise each case sets it from the last
            // createFile call it makes.
            string stagingFileName = "";
            string schoolYear = "";
            // The school year is named by the calendar year it ends in: January to June use the
            // current year, July onward use the next year. March 2024 gives "2024"; September 2024
            // gives "2025".
            if (DateTime.Today.Month < 7) schoolYear = DateTime.Today.Year.ToString();
            else schoolYear = (DateTime.Today.Year + 1).ToString();
            // false tells createFile this is the first write; chunked cases set it to true after
            // their first write.
            Boolean firstCompleted = false;
            // Rows are object[] arrays with the header first. Chunked cases clear this list after
            // each write, so a header added before their loop goes out with the first batch.
            List<object> rows = new List<object>();
            switch(name)
            {
                case "Students":
                    List<Student> liveStudents = new List<Student>();
                    List<GradeLevel> liveGrades = new List<GradeLevel>();
                    List<Enrollment> liveEnrol = new List<Enrollment>();
                    List<Attendance> liveAttend = new List<Attendance>();
                    Queue<APIRequest> requestsToSend = new Queue<APIRequest>();
                    List<Site> allOrg = new List<Site>();
                    // Locals declared in one case share scope with the whole switch block. Later
                    // cases therefore reuse orgRequest, allOrg, liveAttend and requestsToSend,
                    // assigning them before use.
                    APIRequest orgRequest = request.getCopy();
                    int studentRetries = 0;
                    log.writeLog("Requesting Students", false);
                    // Tries up to 6 times and returns "" if all fail, though the log message names
                    // the Sites endpoint.
                    while (liveStudents.Count() < 1 && studentRetries < 6)
                    {
                        // Each retry reruns the whole paged load from the start, so a partial load
                        // is discarded.
                        liveStudents = getStudents();
                        log.writeLog("Found " + liveStudents.Count().ToString() + " students");
                        if (liveStudents.Count() < 1)
                        {
                            // The count shown runs 5, 4 and so on. On the sixth pass, with
                            // studentRetries at 5, the method returns an empty name instead of
                            // retrying.
                            log.writeLog("Failed to pull students.  Will retry " + (5 - studentRetries).ToString() + " more times");
                            if (studentRetries == 5)
                            {
                                log.writeLog("Failed pulling data from " + url + "/Api/Sites");
                                return "";
                            }
                        }
                        studentRetries++;
                    }
                    log.writeLog("Reqesting Students complete. " + liveStudents.Count + " students found");
                    // The template's URL is changed in place and sent synchronously below. Later
                    // copies call setURL, so this address does not carry into them.
                    request.setURL(url + "/Api/GradeLevels");
                    // GradeLevels is read from one unpaged call; its body is a plain list and not
                    // a paging wrapper.
                    request.sendRequest();
                    liveGrades = deserializeJson<List<GradeLevel>>(request.result);
                    // getEnrollment works from a copy and resets its URL, so the GradeLevels
                    // address left on the template does not affect it.
                    liveEnrol = getEnrollment();
                    log.writeLog("Requesting Enrollment complete.");
                    log.writeLog("Requesting Attendance");
                    // Only today's daily attendance is fetched. Those rows are the source of each
                    // student's address and phone columns.
                    request.setURL(url + "/Api/Attendance/Daily");
                    request.setDate(DateTime.Today);
                    requestsToSend.Enqueue(request);
                    if (bySite)
                    {
                        requestsToSend = addSiteToRequests(requestsToSend);
                    }
                    // With a limit of 1000, a pass may return early with requests left. The loop
                    // keeps calling until the queue is empty, so every attendance row ends up in
                    // memory.
                    while (requestsToSend.Count > 0)
                    {
                        var response = getJsonResponses<Attendance>(requestsToSend, false, 1000);
                        liveAttend.AddRange(response.Item1);
                        requestsToSend = response.Item2;
                    }
                    requestsToSend.Clear();
                    log.writeLog("Requesting Attendance complete.");
                    // Maps each grade level id to its short name, which fills the gradeLevel
                    // column.
                    Dictionary<string, string> gradeIDandShortNames = new Dictionary<string, string>();
                    foreach (GradeLevel g in liveGrades)
                    {
                        // A duplicate grade_level_id from the API throws ArgumentException here
                        // and ends the whole export.
                        gradeIDandShortNames.Add(g.grade_level_id, g.short_name);
                    }
                    // Enrollments are grouped by the internal student_id, while attendance below
                    // is keyed by district_student_id. The row loop looks up each one by the
                    // matching Student field.
                    Dictionary<string, List<Enrollment>> studentRefEnrollment = new Dictionary<string, List<Enrollment>>();
                    foreach (Enrollment e in liveEnrol)
                    {
                        if (!studentRefEnrollment.ContainsKey(e.student_id)) studentRefEnrollment[e.student_id] = new List<Enrollment>();
                        studentRefEnrollment[e.student_id].Add(e);
                    }
                    Dictionary<string, Attendance> studentRefAttend = new Dictionary<string, Attendance>();
                    foreach (Attendance attend in liveAttend)
                    {
                        // Only the last attendance row seen for each student is kept; it supplies
                        // the address and phone fields.
                        studentRefAttend[attend.district_student_id] = attend;
                    }
                    log.writeLog("Processing results to create student file");
                    rows.Add(new object[] { "organizationid", "studentid", "firstName", "lastName", "middleName", "gradeLevel", "preferredLanguage1ID", "gender", "birthDate", "emailAddress",
                        "webLoginID", "address1", "address2", "city", "state", "postalCode", "phoneNumber", "mobilephoneNumber", "smsphoneNumber", "language_fluency", "correspondanceLanguage" });
                    // Rows follow the order of getStudents, and within a student the order of that
                    // student's enrollments.
                    foreach (Student s in liveStudents)
                    {
                        // A student whose enrollment names an unknown grade level throws
                        // KeyNotFoundException and is skipped quietly by the catch below.
                        try
                        {
                            List<Enrollment> fullEnroll;
                            if (studentRefEnrollment.ContainsKey(s.student_id)) fullEnroll = studentRefEnrollment[s.student_id];
                            else fullEnroll = new List<Enrollment>();
                            // Both branches build the same columns. They differ only in whether
                            // address, city, state, zip and contact phone come from the attendance
                            // row or are left blank.
                            if (studentRefAttend.ContainsKey(s.district_student_id))
                            {
                                Attendance a = studentRefAttend[s.district_student_id];
                                // Students without enrollment are still exported, with
                                // organization "None" and blank grade and birth date.
                                if (fullEnroll.Count == 0)
                                {
                                    // The student's cellphone fills both the mobile and the SMS
                                    // phone columns.
                                    rows.Add(new object[] {"None", s.district_student_id, s.first_name, s.last_name, s.middle_name, "",
                                                                s.primary_language, s.gender, "", s.email, 
                                                                s.username, a.address, a.address_2, a.city, 
                                                                a.state, a.zip, a.contact_phone,s.cellphone, s.cellphone, s.language_fluency, s.correspondence_language });
                                    continue;
                                }
                                // One row per enrollment, so a student at two sites gets two rows.
                                foreach (Enrollment e in fullEnroll)
                                    rows.Add(new object[] {e.site_id, s.district_student_id, s.first_name, s.last_name, s.middle_name, gradeIDandShortNames[e.grade_level_id],
                                                                s.primary_language, s.gender, e.birth_date, s.email,
                                                                s.username, a.address, a.address_2, a.city,
                                                                a.state, a.zip, a.contact_phone,s.cellphone, s.cellphone, s.language_fluency, s.correspondence_language });
                            }
                            else
                            {
                                // No continue follows here, but with no enrollments the loop below
                                // does nothing.
                                if (fullEnroll.Count == 0)
                                {
                                    // With no attendance row for today, the five address and
                                    // contact phone columns are blank strings.
                                    rows.Add(new object[] {"None", s.district_student_id, s.first_name, s.last_name, s.middle_name, "",
                                                                s.primary_language, s.gender, "", s.email,
                                                                s.username, "", "", "",
                                                                "", "","", s.cellphone, s.cellphone, s.language_fluency, s.correspondence_language});
                                }
                                foreach (Enrollment e in fullEnroll)
                                    rows.Add(new object[] {e.site_id, s.district_student_id, s.first_name, s.last_name, s.middle_name, gradeIDandShortNames[e.grade_level_id],
                                                                s.primary_language, s.gender, e.birth_date, s.email,
                                                                s.username, "", "", "",
                                                                "","","", s.cellphone, s.cellphone, s.language_fluency, s.correspondence_language});
                            }
                        }
                        catch
                        {
                            continue;
                        }
                    }
                    // A single write with firstCompleted still false, so this one call produces
                    // the whole file.
                    stagingFileName = createFile(outputFileName, rows, firstCompleted);
                    break;
                case "Organization":
                    log.writeLog("Requesting Organizations");
                    orgRequest = request.getCopy();
                    orgRequest.setURL(url + "/Api/Sites");
                    orgRequest.sendRequest();
                    // Sites are read in one unpaged call with no retry, unlike the period
                    // attendance case below.
                    allOrg = deserializeJson<List<Site>>(orgRequest.result);
                    rows.Add(new object[] { "sitecode", "organizationparentID", "stateid", "organizationid", "name", "address1", "address2", "city", "state", "zip", "type" });
                    foreach (Site site in allOrg)
                    {
                        // The type column keeps only the text before the first space of
                        // site_type_name, so a two-word type gives its first word. A null type
                        // name throws NullReferenceException and ends the export.
                        rows.Add(new object[] { site.local_site_code, site.parent_site_id, site.state_school_id, site.site_id, site.site_name,
                            site.address, site.address2, site.city, site.state, site.zip, site.site_type_name.Split(' ')[0]});
                    }
                    log.writeLog("Organizations complete");
                    stagingFileName = createFile(outputFileName, rows, firstCompleted);
                    break;
                case "Today's Attendance":
                    liveAttend = new List<Attendance>();
                    requestsToSend = new Queue<APIRequest>();
                    log.writeLog("Requesting Attendance");
                    // The template is changed in place. Without codes, the template itself is
                    // queued and sent.
                    request.setURL(url + "/Api/Attendance/Daily");
                    // An unset dateToRun equals new DateTime(), which means use today.
                    if (dateToRun != (new DateTime())) request.setDate(dateToRun);
                    else request.setDate(DateTime.Today);
                    // With codes, one request is sent per code; without them, one request covers
                    // every flag.
                    if (filterCodes != "")
                    {
                        // Codes x,y give two copies of the request that differ only in flag_code.
                        string[] codes = filterCodes.Split(',');
                        foreach (string code in codes)
                        {
                            APIRequest tempRequest = request.getCopy();
                            tempRequest.setFlag(code);
                            requestsToSend.Enqueue(tempRequest);
                        }
                    }
                    else
                    {
                        requestsToSend.Enqueue(request);
                    }
                    if (bySite)
                    {
                        // The site split runs after the code split, so two codes and three sites
                        // give six requests.
                        requestsToSend = addSiteToRequests(requestsToSend);
                    }
                    while (requestsToSend.Count > 0)
                    {
                        var response = getJsonResponses<Attendance>(requestsToSend, false, 1000);
                        liveAttend.AddRange(response.Item1);
                        requestsToSend = response.Item2;
                    }
                    log.writeLog("Requesting Attendance complete.");
                    // All rows are gathered in memory before this case's single write.
                    rows.Add(new object[] { "category", "description", "date", "organizationid", "studentid" });
                    foreach (Attendance att in liveAttend)
                    {
                        // The date is written as the API's text, without parsing.
                        rows.Add(new object[] { att.flag_code, att.flag_title, att.date,att.site_id, att.district_student_id });
                    }
                    stagingFileName = createFile(outputFileName, rows, firstCompleted);
                    break;
                case "Today's Period Attendance":
                    liveAttend = new List<Attendance>();
                    requestsToSend = new Queue<APIRequest>();
                    allOrg = new List<Site>();
                    // Attempts are counted from 0, and the condition allows passes 0 through 5,
                    // six in all.
                    int sitesLoops = 0;
                    // Up to six tries to load sites; returns "" if none come back.
                    while(allOrg.Count() < 1 && sitesLoops <= 5)
                    {
                        orgRequest = request.getCopy();
                        orgRequest.setURL(url + "/Api/Sites");
                        orgRequest.sendRequest();
                        allOrg = deserializeJson<List<Site>>(orgRequest.result);
                        if(allOrg.Count() < 1)
                        {
                            log.writeLog("Error getting sites. Will retry " + (5 - sitesLoops).ToString() + " more times");
                            if(sitesLoops == 5)
                            {
                                log.writeLog("Failed pulling data from " + url + "/Api/Sites");
                                return "";
                            }
                        }
                        sitesLoops++;
                    }
                    log.writeLog("Requesting Period Attendance");
                    // Period attendance is requested per site because the section endpoint is
                    // queried with a site_id.
                    foreach(Site site in allOrg)
                    {
                        // Each site gets its own copy. The date and site are set after setURL,
                        // which would otherwise clear them.
                        APIRequest sectionRequest = request.getCopy();
                        sectionRequest.setURL(url + "/Api/Attendance/Section");
                        if (dateToRun != (new DateTime())) sectionRequest.setDate(dateToRun);
                        else sectionRequest.setDate(DateTime.Today);
                        sectionRequest.setSiteID(site.site_id);
                        if (filterCodes != "")
                        {
                            string[] codes = filterCodes.Split(',');
                            foreach (string code in codes)
                            {
                                APIRequest tempRequest = sectionRequest.getCopy();
                                tempRequest.setFlag(code);
                                requestsToSend.Enqueue(tempRequest);
                            }
                        }
                        else
                        {
                            requestsToSend.Enqueue(sectionRequest);
                        }
                        }
                    // No bySite split is applied, since each request already names a site.
                    while (requestsToSend.Count > 0)
                    {
                        var response = getJsonResponses<Attendance>(requestsToSend, false, 1000);
                        liveAttend.AddRange(response.Item1);
                        requestsToSend = response.Item2;
                    }
                    log.writeLog("Requesting Attendance complete.");
                    rows.Add(new object[] { "category", "description", "date", "organizationid", "studentid", "sectioninternalID", "timeblocks" });
                    foreach (Attendance att in liveAttend)
                    {
                        // These rows add the section id and timeblocks to the daily columns.
                        rows.Add(new object[] { att.flag_code, att.flag_title, att.date, att.site_id, att.district_student_id,
                                                    att.section_id, att.timeblocks});
                    }
                    stagingFileName = createFile(outputFileName, rows, firstCompleted);
                    break;
                case "Full Attendance":
                    liveAttend = new List<Attendance>();
                    // Both start at DateTime.MinValue, the marker the term loop tests for an unset
                    // start.
                    DateTime startTerm = new DateTime();
                    DateTime endTerm = new DateTime();
                    // Terms from all sites set one date range, so every site is asked about every
                    // weekday in it.
                    List<Term> liveTerms = getTerms();
                    // The template is sent synchronously on this thread. The day loop copies it
                    // and resets the URL to the daily endpoint.
                    request.setURL(url + "/Api/Attendance/Flags");
                    request.sendRequest();
                    List<AttendanceFlag> uniqueFlags = deserializeJson<List<AttendanceFlag>>(request.result);
                    List<AttendanceFlag> usableUniqueFlags = new List<AttendanceFlag>();
                    foreach (AttendanceFlag flag in uniqueFlags)
                    {
                        // Contains uses reference equality, and every deserialized flag is a new
                        // object, so this removes no duplicates; only the "+" and "0" codes are
                        // filtered out.
                        if (!usableUniqueFlags.Contains(flag) && flag.flag_code != "+" && flag.flag_code != "0")
                        {
                            usableUniqueFlags.Add(flag);
                        }
                    }
                    firstCompleted = false;
                    // This header stays in rows until the first batch write, so it lands at the
                    // top of the file.
                    rows.Add(new object[] {"category", "description", "date", "organizationid", "studentid", "sectionid" });
                    foreach(Term term in liveTerms)
                    {
                        string[] splitStartDate = term.start_date.Split('-');
                        string[] splitEndDate = term.end_date.Split('-');
                        DateTime firstDay = new DateTime(Convert.ToInt32(splitStartDate[0]), Convert.ToInt32(splitStartDate[1]), Convert.ToInt32(splitStartDate[2]));
                        DateTime lastDay = new DateTime(Convert.ToInt32(splitEndDate[0]), Convert.ToInt32(splitEndDate[1]), Convert.ToInt32(splitEndDate[2]));
                        if (startTerm == DateTime.MinValue) startTerm = firstDay;
                        else if (startTerm > firstDay) startTerm = firstDay;
                        if (endTerm < lastDay) endTerm = lastDay;
                    }
                    requestsToSend = new Queue<APIRequest>();
                    // No day after today is requested.
                    if (DateTime.Today < endTerm) endTerm = DateTime.Today;
                    // Walks each weekday from the earliest term start to the latest term end,
                    // stopping at today, with one request per usable flag each day.
                    while (startTerm <= endTerm)
                    {
                        if(startTerm.DayOfWeek == DayOfWeek.Saturday)
                        {
                            startTerm = startTerm.AddDays(2);
                            continue;
                        }
                        // A new list is made for each day; the drain loop below clears it after
                        // each batch.
                        liveAttend = new List<Attendance>();
                        foreach (AttendanceFlag flag in usableUniqueFlags)
                        {
                            // Always true, since the loop walks the same list.
                            if (usableUniqueFlags.Contains(flag))
                            {
                                // Three usable flags over five weekdays give fifteen requests,
                                // each then split per site when bySite is set.
                                APIRequest tempRequest = request.getCopy();
                                tempRequest.setURL(url + "/Api/Attendance/Daily");
                                tempRequest.setDate(startTerm);
                                tempRequest.setFlag(flag.flag_code);
                                tempRequest.setPageNum(1);
                                requestsToSend.Enqueue(tempRequest);
                            }
                        }
                        // The day advances before sending. The queued requests already carry their
                        // own date, so this does not change them.
                        startTerm = startTerm.AddDays(1);
                        if (bySite)
                        {
                            requestsToSend = addSiteToRequests(requestsToSend);
                        }
                        // Each returned batch is appended to the file right away and the buffers
                        // are cleared, so memory holds only one batch.
                        while (requestsToSend.Count > 0)
                        {
                            // Each pass returns after more than 1000 records are held, and that
                            // batch is written before the next pass.
                            var response = getJsonResponses<Attendance>(requestsToSend, false, 1000);
                            liveAttend.AddRange(response.Item1);
                            requestsToSend = response.Item2;
                            foreach (Attendance att in liveAttend)
                            {
                                rows.Add(new object[] { att.flag_code, att.flag_title, att.date, att.site_id, att.district_student_id});
                            }
                            // After the first write, firstCompleted is true, so createFile appends
                            // and does not rewrite the file.
                            stagingFileName = createFile(outputFileName, rows, firstCompleted);
                            if (!firstCompleted) firstCompleted = true;
                            rows.Clear();
                            liveAttend.Clear();
                        }
                        requestsToSend.Clear();
                    }
                    log.writeLog("Finished creating requests. There are " + requestsToSend.Count + " total");
                    // liveAttend was cleared after the last batch, so this writes only what is
                    // left in rows.
                    foreach (Attendance att in liveAttend)
                    {
                        rows.Add(new object[] { att.flag_code, att.flag_title, att.date, att.site_id, att.district_student_id});
                    }
                    // If the day loop never ran, as when the range is empty, this is the first
                    // write and it carries only the header.
                    stagingFileName = createFile(outputFileName, rows, firstCompleted);
                    if (!firstCompleted) firstCompleted = true;
                    rows.Clear();
                    liveAttend.Clear();
                    log.writeLog("Requesting Attendance complete.");
                    break;
                // Each weekday gets one request per site; with codes it asks the daily endpoint
                // per code, and without them the section endpoint.
                case "Full Period Attendance":
                    liveAttend = new List<Attendance>();
                    startTerm = new DateTime();
                    endTerm = new DateTime();
                    liveTerms = getTerms();
                    request.setURL(url + "/Api/Attendance/Flags");
                    request.sendRequest();
                    uniqueFlags = deserializeJson<List<AttendanceFlag>>(request.result);
                    firstCompleted = false;
                    rows.Add(new object[] {"category", "description", "date", "organizationid", "studentid", "sectioninternalID"});
                    foreach (Term term in liveTerms)
                    {
                        string[] splitStartDate = term.start_date.Split('-');
                        string[] splitEndDate = term.end_date.Split('-');
                        DateTime firstDay = new DateTime(Convert.ToInt32(splitStartDate[0]), Convert.ToInt32(splitStartDate[1]), Convert.ToInt32(splitStartDate[2]));
                        DateTime lastDay = new DateTime(Convert.ToInt32(splitEndDate[0]), Convert.ToInt32(splitEndDate[1]), Convert.ToInt32(splitEndDate[2]));
                        if (startTerm == DateTime.MinValue) startTerm = firstDay;
                        else if (startTerm > firstDay) startTerm = firstDay;
                        if (endTerm < lastDay) endTerm = lastDay;
                    }
                    requestsToSend = new Queue<APIRequest>();
                    // Sites come from one unpaged call with no retry. An empty site list sends no
                    // period requests at all.
                    orgRequest = request.getCopy();
                    orgRequest.setURL(url + "/Api/Sites");
                    orgRequest.sendRequest();
                    allOrg = deserializeJson<List<Site>>(orgRequest.result);
                    if (DateTime.Today < endTerm) endTerm = DateTime.Today;
                    while (startTerm <= endTerm)
                    {
                        if (startTerm.DayOfWeek == DayOfWeek.Saturday)
                        {
                            startTerm = startTerm.AddDays(2);
                            continue;
                        }
                        liveAttend = new List<Attendance>();
                        // One set of requests is built per site for each weekday; with no codes,
                        // each site gets a single section request.
                        foreach (Site org in allOrg)
                        {
                            if (filterCodes != "")
                            {
                                // Codes x,y with three sites give six daily requests per weekday,
                                // each naming one site and one flag.
                                string[] codes = filterCodes.Split(',');
                                foreach (string code in codes)
                                {
                                    APIRequest tempRequest = request.getCopy();
                                    tempRequest.setURL(url + "/Api/Attendance/Daily");
                                    tempRequest.setDate(startTerm);
                                    tempRequest.setFlag(code);
                                    tempRequest.setSiteID(org.site_id);
                                    tempRequest.setPageNum(1);
                                    requestsToSend.Enqueue(tempRequest);
                                }
                            }
                            else
                            {
                                // Without codes, the section endpoint is used and covers all
                                // flags.
                                APIRequest tempRequest = request.getCopy();
                                tempRequest.setURL(url + "/Api/Attendance/Section");
                                tempRequest.setDate(startTerm);
                                tempRequest.setSiteID(org.site_id);
                                tempRequest.setPageNum(1);
                                requestsToSend.Enqueue(tempRequest);
                            }
                        }
                        startTerm = startTerm.AddDays(1);
                        // No bySite split here, because every request already names a site.
                        while (requestsToSend.Count > 0)
                        {
                            var response = getJsonResponses<Attendance>(requestsToSend, false, 1000);
                            liveAttend.AddRange(response.Item1);
                            requestsToSend = response.Item2;
                            foreach (Attendance att in liveAttend)
                            {
                                // Rows titled "Present" are left out of the file.
                                if (att.flag_title != "Present")
                                {
                                    rows.Add(new object[] {att.flag_code,att.flag_title,att.date,att.site_id,att.district_student_id,att.section_id});
                                }
                            }
                            // Each batch is written as soon as it arrives, and then the buffers
                            // are cleared.
                            stagingFileName = createFile(outputFileName, rows, firstCompleted);
                            if (!firstCompleted) firstCompleted = true;
                            rows.Clear();
                            liveAttend.Clear();
                        }
                        requestsToSend.Clear();
                    }
                    log.writeLog("Finished creating requests. There are " + requestsToSend.Count + " total");
                    foreach (Attendance att in liveAttend)
                    {
                        rows.Add(new object[] {att.flag_code,att.flag_title,att.date,att.site_id,att.district_student_id});
                    }
                    // If no weekday fell in the range, this first write carries only the header.
                    stagingFileName = createFile(outputFileName, rows, firstCompleted);
                    if (!firstCompleted) firstCompleted = true;
                    rows.Clear();
                    liveAttend.Clear();
                    log.writeLog("Requesting Attendance complete.");
                    break;
                case "Parents":
                    // Sites are read once with no retry; contacts are then requested for each
                    // site.
                    orgRequest = request.getCopy();
                    orgRequest.setURL(url + "/Api/Sites");
                    orgRequest.sendRequest();
                    allOrg = deserializeJson<List<Site>>(orgRequest.result);
                    List<Parent> parentList = new List<Parent>();
                    requestsToSend = new Queue<APIRequest>();
                    log.writeLog("Requesting Parents");
                    foreach (Site site in allOrg)
                    {
                        APIRequest contactsRequest = request.getCopy();
                        contactsRequest.setURL(url + "/Api/StudentContacts");
                        contactsRequest.setSiteID(site.site_id);
                        requestsToSend.Enqueue(contactsRequest);

                    }
                    // The contact requests already name a site, so bySite does not split them again.
                    while (requestsToSend.Count > 0)
                    {
                        var response = getJsonResponses<Parent>(requestsToSend, false, 1000);
                        parentList.AddRange(response.Item1);
                        requestsToSend = response.Item2;
                    }
                    requestsToSend.Clear();
                    log.writeLog("Requesting Parents complete.");
                    rows.Add(new object[] { "organizationid", "parentid", "studentid", "firstName", "middleName", "lastName", "preferredLanguage1ID", "emailAddress", "phoneNumber1", "phoneNumber2",
                        "phoneNumber3", "mobilephoneNumber1", "moblephoneNumber2", "workphoneNumber1", "workphoneNumber2", "address1", "address2", "city" ,"state", "zip","residesWith"
                        , "legal_guardian", "emergency_contact", "primary", "smsNumber", "smsNumber2"});
                    foreach (Parent parent in parentList)
                    {
                        // mobile_phone_1 and mobile_phone_2 fill both the mobile columns and the
                        // two SMS columns at the end.
                        rows.Add(new object[] { parent.site_id, parent.contact_id, parent.district_student_id, parent.contact_first_name, parent.contact_middle_name, parent.contact_last_name,
                            parent.correspondence_language_code, parent.contact_email_address, parent.primary_phone, parent.home_phone_1, parent.home_phone_2, parent.mobile_phone_1,
                            parent.mobile_phone_2, parent.work_phone_1, parent.work_phone_2, parent.address, parent.address_2, parent.city, parent.state, parent.zip, parent.resides_with, parent.legal_guardian
                            , parent.emergency_contact, parent.is_primary, parent.mobile_phone_1, parent.mobile_phone_2});
                    }
                    stagingFileName = createFile(outputFileName, rows, firstCompleted);
                    break;
                case "ParentLogins":
                    List<StudentParents> students = new List<StudentParents>();
                    requestsToSend = new Queue<APIRequest>();
                    // A copy is used, so the portal_username setting does not stay on the
                    // template.
                    APIRequest loginRequest = request.getCopy();
                    // Any non-empty value sends portal_username=true; the "1" itself is not used.
                    loginRequest.setPortalUsername("1");
                    // setURL leaves portal_username untouched, so setting it before the URL still
                    // sends it.
                    loginRequest.setURL(url + "/Api/StudentParents");
                    requestsToSend.Enqueue(loginRequest);
                    while (requestsToSend.Count > 0)
                    {
                        var response = getJsonResponses<StudentParents>(requestsToSend, false, 1000);
                        students.AddRange(response.Item1);
                        requestsToSend = response.Item2;
                    }
                    rows.Add(new object[] { "parentid", "login" });
                    foreach (StudentParents student in students)
                    {
                        // portal_username is typed as object and is written exactly as
                        // deserialized.
                        rows.Add(new object[] { student.contact_id, student.portal_username });
                    }
                    stagingFileName = createFile(outputFileName, rows, firstCompleted);
                    break;
                case "Courses":
                    List<Course> courses = new List<Course>();
                    requestsToSend = new Queue<APIRequest>();
                    log.writeLog("Requesting Courses");
                    request.setURL(url + "/Api/Courses");
                    // With a run date the single request carries that date; without one, each term
                    // also gets its own request for its date range and site.
                    if (dateToRun != (new DateTime())) request.setDate(dateToRun);
                    else{
                        // Each term request is limited to that term's own site and date range.
                        List<Term> courseTerms = getTerms();
                        foreach(Term term in courseTerms)                            
                        {
                            APIRequest coursesRequest = request.getCopy();
                            // Term dates are passed through as the API's text.
                            coursesRequest.setStartDate(term.start_date);
                            coursesRequest.setEndDate(term.end_date);
                            coursesRequest.setSiteID(term.site_id);
                            requestsToSend.Enqueue(coursesRequest);
                        }
                    }
                    // The unfiltered request is always sent too, so courses can come back more
                    // than once.
                    requestsToSend.Enqueue(request);
                    while(requestsToSend.Count > 0)
                    {
                        var response = getJsonResponses<Course>(requestsToSend, false, 1000);
                        courses.AddRange(response.Item1);
                        requestsToSend = response.Item2;
                    }
                    requestsToSend.Clear();
                    log.writeLog("Requesting Courses complete.");
                    rows.Add(new object[] { "organizationid", "courseid", "name", "longname", "description", "active", "credits", "courseinternalID", "special_ed" });
                    // site_ids is split on commas, so a course at sites 3,7 gives two rows.
                    foreach (Course course in courses)
                    {
                        // A course listed for several sites is written once for each
                        // comma-separated site id; a null site_ids throws.
                        foreach (string siteID in course.site_ids.Split(','))
                            rows.Add(new object[] { siteID, course.course_id, course.short_name, course.long_name, course.description, course.is_active,
                            course.credits,course.school_course_id, course.is_specialed});
                    }
                    stagingFileName = createFile(outputFileName, rows, firstCompleted);
                    break;
                case "Terms":
                    requestsToSend = new Queue<APIRequest>();
                    log.writeLog("Requesting Terms");
                    // Terms come from the shared helper, so dateToRun and bySite both apply.
                    List<Term> termResults = getTerms();
                    rows.Add(new object[]{"organizationid", "termid", "number", "name", "startDate", "endDate"});
                    foreach (Term t in termResults)
                    {
                        // Every field is written as text from the API, with no parsing.
                        rows.Add(new object[] {t.site_id, t.term_id, t.term_num, t.term_name, t.start_date, t.end_date});
                    }
                    stagingFileName = createFile(outputFileName, rows, firstCompleted);
                    break;
                case "Staff":
                    List<Users> results = new List<Users>();
                    List<UserRole> userRoleResults = new List<UserRole>();
                    requestsToSend = new Queue<APIRequest>();
                    log.writeLog("Requesting Staff");
                    // The template is pointed at the users endpoint and queued itself.
                    request.setURL(url + "/Api/Users");
                    requestsToSend.Enqueue(request);
                    while (requestsToSend.Count > 0)
                    {
                        // Uses the default limits, so the staff results are not written in early
                        // batches.
                        var response = getJsonResponses<Users>(requestsToSend);
                        results.AddRange(response.Item1);
                        requestsToSend = response.Item2;
                    }
                    requestsToSend.Clear();
                    log.writeLog("Found " + results.Count() + " staff members");
                    log.writeLog("Requesting Staff Roles");
                    request.setURL(url + "/Api/UserRoles");
                    // Roles are asked for the school year computed above.
                    request.setSchoolYear(schoolYear);
                    requestsToSend.Enqueue(request);
                    if (bySite)
                    {
                        requestsToSend = addSiteToRequests(requestsToSend);
                    }
                    while (requestsToSend.Count > 0)
                    {
                        var response = getJsonResponses<UserRole>(requestsToSend, false, 1000);
                        userRoleResults.AddRange(response.Item1);
                        requestsToSend = response.Item2;
                    }
                    // Groups roles by user, so each staff member's roles are found with one
                    // lookup.
                    Dictionary<string, List<UserRole>> userRoles = new Dictionary<string, List<UserRole>>();
                    foreach (UserRole role in userRoleResults)
                    {
                        // Roles are keyed by the numeric user_id as text, to match the string
                        // user_id on staff records.
                        if (!userRoles.ContainsKey(role.user_id.ToString()))
                        {
                            userRoles[role.user_id.ToString()] = new List<UserRole>();
                        }
                        userRoles[role.user_id.ToString()].Add(role);
                    }
                    rows.Add(new object[] { "organizationid", "teacherinternalID", "teacherid", "firstName", "middleName", "lastName", "phoneNumber", "phoneNumber2", "emailAddress",
                                                "emailAddress2", "webLoginID", "address1", "city", "state", "postalCode", "jobTitle", "roleName", "active","roleid" });
                    // Staff are written in the order the API returned them.
                    foreach (Users teacher in results)
                    {

                        List<UserRole> currentUsersRoles;
                        // TryGetValue leaves currentUsersRoles null when the user has no roles.
                        userRoles.TryGetValue(teacher.user_id, out currentUsersRoles);
                        // The role id is set per role and keeps its last value: a role name
                        // matching neither pattern takes the role id of the role before it for
                        // that user, or "10" if it is the first.
                        string roleIDString = "10";
                        // Staff with no role are not exported.
                        if (currentUsersRoles != null)
                        {
                            foreach (UserRole role in currentUsersRoles)
                            {
                                // Matching ignores case. A name holding both words, such as
                                // Principal Teacher, gets 8 because the teacher test comes first.
                                if (role.role_name == null) roleIDString = "10";
                                else if (role.role_name.ToLower().Contains("teacher")) roleIDString = "8";
                                else if (role.role_name.ToLower().Contains("principal")) roleIDString = "6";
                                // One row is written per role, so a user with roles at two sites
                                // gets two rows, each under that role's site.
                                rows.Add(new object[] { role.site_id, teacher.user_id, teacher.district_user_id, teacher.first_name, teacher.middle_name, teacher.last_name, teacher.phone1,
                                    teacher.phone2, teacher.email1, teacher.email2, teacher.username, teacher.address, teacher.city, teacher.state, teacher.zip, teacher.job_title,
                                    role.role_name, teacher.active,roleIDString,role.academic_year});
                            }
                        }
                    }
                    stagingFileName = createFile(outputFileName, rows, firstCompleted);
                    break;
                case "Section":
                    List<MasterSchedule> liveSections = new List<MasterSchedule>();
                    log.writeLog("Requesting all sections");
                    // getSections covers only the first Full Year term it finds.
                    liveSections.AddRange(getSections());
                    rows.Add(new object[] { "organizationid", "sectionid", "courseid", "termID", "teacherinternalID", "sectioninternalID","period","room"});
                    foreach (MasterSchedule section in liveSections)
                    {
                        // Only the primary-teacher row of each section is written, so a section
                        // with no such row is left out.
                        if (section.primary_teacher == "t")
                            rows.Add(new object[] { section.site_id, section.section_id, section.course_id, section.term_id,
                                section.user_id, section.section_id,section.period, section.room_number});
                    }
                    stagingFileName = createFile(outputFileName, rows, firstCompleted);
                    break;
                case "Schedules":
                    List<Roster> liveSchedules = new List<Roster>();
                    log.writeLog("Requesting all schedules...");
                    rows.Add(new object[] { "organizationid", "studentid", "sectioninternalID", "startDate", "endDate" });
                    // Keyed on student plus section, so repeated roster rows for the same pair
                    // merge into one entry.
                    Dictionary<string, Roster> orderedResponses = new Dictionary<string, Roster>();
                    // getSchedules is called with no term, so it fetches the roster for dateToRun
                    // or the current roster.
                    liveSchedules.AddRange(getSchedules());
                    foreach (Roster r in liveSchedules)
                    {
                        // The key is student id followed by section id with no separator, so
                        // different pairs whose joined text is the same share one key.
                        string key = r.district_student_id + r.section_id;
                        if (!orderedResponses.ContainsKey(key))
                        {
                            orderedResponses.Add(key, r);
                        }
                        else
                        {
                            Roster currentRoster;
                            orderedResponses.TryGetValue(key, out currentRoster);
                            // Roster dates must be yyyy-MM-dd; a null or blank leave_date throws
                            // FormatException here.
                            DateTime currentEntryDate = DateTime.ParseExact(currentRoster.entry_date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                            DateTime rowEntryDate = DateTime.ParseExact(r.entry_date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                            // Merged rows keep the earliest entry date and the latest leave date
                            // across all rows of the same student and section.
                            if (rowEntryDate < currentEntryDate)
                            {
                                currentRoster.entry_date = r.entry_date;
                            }
                            // Rows from 2024-01-08 to 2024-03-01 and from 2024-03-04 to 2024-06-07
                            // for the same pair merge into 2024-01-08 to 2024-06-07.
                            DateTime currentLeaveDate = DateTime.ParseExact(currentRoster.leave_date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                            DateTime rowLeaveDate = DateTime.ParseExact(r.leave_date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                            if(rowLeaveDate > currentLeaveDate)
                            {
                                currentRoster.leave_date = r.leave_date;
                            }
                            // Roster is a class, so currentRoster is the stored object itself and
                            // the changes above already apply to it.
                            orderedResponses[key] = currentRoster;
                        }
                    }
                    foreach (Roster r in orderedResponses.Values)
                    {
                        // Output follows the dictionary's values, one row per student and section.
                        rows.Add(new object[] { r.site_id, r.district_student_id, r.section_id,
                            r.entry_date, r.leave_date });
                    }
                    stagingFileName = createFile(outputFileName, rows, firstCompleted);
                    orderedResponses.Clear();
                    liveSchedules.Clear();
                    GC.Collect();
                    break;
                case "Assignments":
                    List<GradebookScores> responses = new List<GradebookScores>();
                    // Sections come from the first Full Year term only, so a section outside that
                    // range has no organization.
                    List<MasterSchedule> ms = getSections();
                    Dictionary<string, string> sectionOrg = new Dictionary<string, string>();
                    foreach (MasterSchedule section in ms)
                    {
                        // Only the first site seen for each section id is kept.
                        if(!sectionOrg.ContainsKey(Convert.ToString(section.section_id))) sectionOrg.Add(Convert.ToString(section.section_id), section.site_id);
                    }
                    log.writeLog("Requesting all Assignments...");
                    rows.Add(new object[] { "organizationid", "studentid", "sectioninternalID", "description", "type", "missing", "",
                        "points", "possible", "percent", "turnedInDate", "grade","assignmentid" });
                    // One unfiltered request is queued; paging fans out the rest from its first
                    // page.
                    APIRequest scoresRequest = request.getCopy();
                    scoresRequest.setURL(url + "/Api/GradebookScoresWithSection");
                    requestsToSend = new Queue<APIRequest>();
                    requestsToSend.Enqueue(scoresRequest);
                    while (requestsToSend.Count > 0)
                    {
                        // logJson is on, so each page with results is appended to outputjson.txt
                        // and bad bodies go to badjson.txt.
                        var response = getJsonResponses<GradebookScores>(requestsToSend, true, 1000);
                        responses.AddRange(response.Item1);
                        requestsToSend = response.Item2;
                        // The assignmentid column joins assignment name and section id with an
                        // underscore: Quiz 3 in section 42 gives Quiz 3_42.
                        foreach (GradebookScores response_result in responses)
                        {
                            // Scores with no student id are skipped.
                            if (response_result.local_student_id == null) continue;
                            string orgID = "";
                            // A missing section leaves orgID null, which is not "", so the row is
                            // still written with an empty organization.
                            sectionOrg.TryGetValue(response_result.section_id, out orgID);
                            if (orgID != "")
                                rows.Add(new object[] { orgID, response_result.local_student_id, response_result.section_id, response_result.assignment_name, response_result.category_name,
                               response_result.is_missing, response_result.is_excused, response_result.points, response_result.score, response_result.percentage,
                               response_result.last_updated, response_result.mark, response_result.assignment_name + "_" + response_result.section_id});
                        }
                        // Each batch is appended to the file before the next pass.
                        stagingFileName = createFile(outputFileName, rows, firstCompleted);
                        rows.Clear();
                        responses.Clear();
                        if (!firstCompleted) firstCompleted = true;
                        GC.Collect();
                    }
                    break;
                case "Attendance Codes":
                    request.setURL(url + "/Api/Attendance/Flags");
                    request.sendRequest();
                    List<AttendanceFlag> flags = deserializeJson<List<AttendanceFlag>>(request.result);
                    // The second column holds flag_code and has an empty header.
                    rows.Add(new object[] { "category","", "description","excused","extreme","present","reconciled","suspension","tardy","truancy","verified","precedence" });
                    foreach (AttendanceFlag flag in flags)
                    {
                        rows.Add(new object[] { flag.char_code, flag.flag_code, flag.flag_title, flag.is_excused, flag.is_extreme, flag.is_present,
                                                                    flag.is_reconciled, flag.is_suspension, flag.is_tardy, flag.is_truancy, flag.is_verified, flag.precedence});
                    }
                    stagingFileName = createFile(outputFileName, rows, firstCompleted);
                    break;
                case "Grades":
                    List<Grades> grades = new List<Grades>();
                    // Students come from one bounded call here rather than from getStudents, so
                    // bySite and dateToRun do not apply.
                    List<Student> gradeStudents = new List<Student>();
                    requestsToSend = new Queue<APIRequest>();
                    rows = new List<object>();

                    log.writeLog("Requesting all Terms");
                    // Terms come from all sites; each grade is matched only against its own
                    // student's site below.
                    List<Term> terms = getTerms();
                    log.writeLog("Requesting Students");
                    request.setURL(url + "/Api/Students");
                    requestsToSend = new Queue<APIRequest>();
                    requestsToSend.Enqueue(request);
                    // Only the first 100000 or so student records are used, because the requests
                    // still in the queue are not sent.
                    var studentResponse = getJsonResponses<Student>(requestsToSend, false, 100000);
                    gradeStudents.AddRange(studentResponse.Item1);
                    log.writeLog("Found " + gradeStudents.Count() + " Students");
                    // getEnrollment applies dateToRun and bySite.
                    List<Enrollment> enrollments = getEnrollment();
                    // Maps a district student id to a site id; grades are looked up in it by their
                    // local_student_id.
                    Dictionary<string, string> studentRef = new Dictionary<string, string>();
                    foreach (Enrollment enroll in enrollments)
                    {
                        // Each student is mapped to the site of the first enrollment seen for
                        // them.
                        if(!studentRef.ContainsKey(enroll.district_student_id)) studentRef.Add(enroll.district_student_id, enroll.site_id);
                    }
                    requestsToSend = new Queue<APIRequest>();
                    log.writeLog("Requesting Grades");
                    // One request is built per student, so 2000 students give 2000 requests, sent
                    // five at a time.
                    foreach (Student student in gradeStudents)
                    {
                        APIRequest gradeRequest = request.getCopy();
                        gradeRequest.setURL(url + "/Api/GradebookOverallScoresWithSection");
                        gradeRequest.setStudentID(student.district_student_id);
                        requestsToSend.Enqueue(gradeRequest);
                    }
                    log.writeLog("Sending " + requestsToSend.Count() + " Student Grade Requests");
                    rows.Add(new object[] { "organizationid", "studentid", "overallGrade", "percent", "points", "possible", "sectioninternalID", "termid" });
                    firstCompleted = false;
                    while (requestsToSend.Count > 0)
                    {
                        // A pass returns once more than 10000 grade records are held and nothing
                        // is in flight, and that batch is then written.
                        var response = getJsonResponses<Grades>(requestsToSend, false, 10000);
                        grades.AddRange(response.Item1);
                        requestsToSend = response.Item2;
                        foreach (Grades grade in grades)
                        {
                            if (grade.percentage == null && grade.mark == null) continue;
                            string orgID;
                            studentRef.TryGetValue(grade.local_student_id, out orgID);
                            // Grades for students with no enrollment are skipped.
                            if (orgID == null) continue;
                            string termID = "";
                            foreach (Term t in terms)
                            {
                                // Only the student's own site's terms are matched, by exact start
                                // and end dates.
                                if (t.site_id != orgID) continue;
                                string[] values = t.start_date.Split('-');
                                DateTime termStartDate = new DateTime(Convert.ToInt32(values[0]), Convert.ToInt32(values[1]), Convert.ToInt32(values[2]));
                                values = t.end_date.Split('-');
                                DateTime termEndDate = new DateTime(Convert.ToInt32(values[0]), Convert.ToInt32(values[1]), Convert.ToInt32(values[2]));
                                values = grade.timeframe_start_date.Split('-');
                                DateTime gradeStartDate = new DateTime(Convert.ToInt32(values[0]), Convert.ToInt32(values[1]), Convert.ToInt32(values[2]));
                                values = grade.timeframe_end_date.Split('-');
                                DateTime gradeEndDate = new DateTime(Convert.ToInt32(values[0]), Convert.ToInt32(values[1]), Convert.ToInt32(values[2]));
                                // A student at site 5 whose grade timeframe equals a site 5 term's
                                // dates gets a row with that term's id. Equal dates on a term from
                                // another site are skipped by the test above.
                                if (termEndDate == gradeEndDate && termStartDate == gradeStartDate)
                                {
                                    termID = t.term_id;
                                    rows.Add(new object[] { orgID, grade.local_student_id, grade.mark, grade.percentage, grade.points_earned, grade.possible_points, grade.section_id, termID });
                                }
                            }
                        }
                        // Distinct works by reference on arrays, so it removes nothing and rows
                        // are written as they are.
                        List<object> distinctRows = rows.Distinct().ToList();
                        stagingFileName = createFile(outputFileName, distinctRows, firstCompleted);
                        grades.Clear();
                        rows.Clear();
                        if (!firstCompleted) firstCompleted = true;
                        GC.Collect();
                    }
                    log.writeLog("Requesting Grades completed");
                    break;
                default:
                    break;
            }
            return stagingFileName;
        }
        /// <summary>
        /// Sends the queued requests with at most five in flight, follows paging, and deserializes
        /// each body as a RootObject&lt;T&gt; page. It returns the records gathered so far and the
        /// queue still to send; callers loop until that queue is empty. The queue passed in is
        /// changed in place and is the same object that is returned.
        /// </summary>
        private Tuple<List<T>, Queue<APIRequest>> getJsonResponses<T>(Queue<APIRequest> requests, Boolean logJson = false, 
                                                int responsesBeforeWrite = 1000)
        {
            // Records from every finished response in this call, in the order the requests
            // finished.
            List<T> result = new List<T>();
            // Requests started but not yet finished; this list never grows past requestThrottle
            // entries.
            List<APIRequest> pending = new List<APIRequest>();
            Boolean done = false;
            int requestThrottle = 5;
            int totalRequests = requests.Count;
            int totalRequestsCompleted = 0;
            while (true)
            {
                // Collected during one polling pass and removed from pending after that pass.
                List<APIRequest> finishedRequests = new List<APIRequest>();
                RootObject<T> responseHolder;
                if (pending.Count != 0)
                {
                    // Each request's own thread writes its result, and this loop reads that field
                    // while polling.
                    foreach (APIRequest sentRequest in pending)
                    {
                        // "No Response" is the value sendRequest sets before the download starts,
                        // so such a request is still running and is checked again on the next
                        // pass.
                        if (sentRequest.result == "No Response") continue;
                        // An empty body is treated as finished with no records and is never
                        // retried.
                        if (sentRequest.result != "")
                        {
                            try
                            {
                                responseHolder = deserializeJson<RootObject<T>>(sentRequest.result);
                                // A null deserialization counts as a failed call and is resent up
                                // to 5 attempts in all; attempts is incremented inside
                                // sendRequest, so the first call already counts as 1.
                                if (responseHolder == null && sentRequest.attempts < 5)
                                {
                                    log.writeLog("Retrying failed request (URL:" + sentRequest.getURL() + "). Attempt:" + sentRequest.attempts, true);
                                    if (logJson)
                                    {
                                        // This file is opened without append, so each bad body
                                        // overwrites the previous one and only the last is kept.
                                        using (StreamWriter sw = new StreamWriter(Constants.baseSavePath + "\\badjson.txt"))
                                        {
                                            sw.Write(sentRequest.result);
                                        }
                                    }
                                    // The resend runs on this thread and blocks the loop until it
                                    // returns. The request stays in pending, and its new body is
                                    // read on a later pass.
                                    sentRequest.sendRequest();
                                    continue;
                                } else if(responseHolder == null && sentRequest.attempts >= 5)
                                {
                                    log.writeLog("Giving up on request (URL:" + sentRequest.getURL() + " after 5 attempts.", true);
                                    finishedRequests.Add(sentRequest);
                                    continue;
                                }
                                // With zero results there are no further pages to queue.
                                if (responseHolder.num_results != 0)
                                {
                                    if (logJson)
                                    {
                                        using (StreamWriter sw = new StreamWriter(Constants.baseSavePath + "\\outputjson.txt", true))
                                        {
                                            sw.Write(sentRequest.result + "\r\n");
                                        }
                                    }              
                                    // Only the first page fans out the rest: pages 2..num_pages
                                    // are queued once from page 1, so later pages never queue
                                    // more. With num_pages 4, pages 2, 3 and 4 are added.
                                    if (responseHolder.page == 1 && responseHolder.num_pages > 1)
                                    {
                                        for (int i = responseHolder.page; i < responseHolder.num_pages; i++)
                                        {
                                            APIRequest newPageRequest = sentRequest.getCopy();
                                            newPageRequest.setPageNum(i + 1);
                                            requests.Enqueue(newPageRequest);
                                        }
                                    }
                                }
                                // Results are added even when num_results is 0; in that case
                                // results may be null, and the "Value cannot be null" exception
                                // that AddRange then throws is kept out of the log below but still
                                // leads to a resend.
                                result.AddRange(responseHolder.results);
                                // A page counts as finished once its records are added; it leaves
                                // pending after this pass.
                                finishedRequests.Add(sentRequest);
                            }
                            catch(Exception ex)
                            {
                                // Failures whose message holds "Value cannot be null." are not
                                // logged but are still resent under the same 5-attempt limit.
                                if(!ex.Message.Contains("Value cannot be null."))
                                {
                                    log.writeLog("Error requesting URL: " + sentRequest.getURL() + ";Error: " + ex.Message + "; response:" + sentRequest.result, EventLogEntryType.Error, true);
                                }
                                if(sentRequest.attempts < 5)
                                {
                                    // Resent on this thread, as above, while the request stays in
                                    // pending.
                                    sentRequest.sendRequest();
                                } else
                                {
                                    log.writeLog("Giving up on request (URL:" + sentRequest.getURL() + " after 5 attempts: ", true);
                                    finishedRequests.Add(sentRequest);
                                }
                            }
                        }
                        else
                        {
                            finishedRequests.Add(sentRequest);
                        }
                    }
                    // totalRequests grows as page requests are queued, so the progress total can
                    // rise while the method runs.
                    if (requests.Count > totalRequests) totalRequests = requests.Count;
                    if (finishedRequests.Count > 0)
                    {
                        totalRequestsCompleted += finishedRequests.Count;
                        // Except compares by reference, which works here because every pending
                        // entry is a distinct APIRequest object.
                        pending = pending.Except(finishedRequests).ToList();
                        // Progress is logged only when the completed count lands exactly on a
                        // multiple of 100; a step that jumps past one logs nothing.
                        if (totalRequestsCompleted % 100 == 0) log.writeLog(String.Format("Completed {0} of {1} requests", totalRequestsCompleted, totalRequests), true);
                    }
                    finishedRequests.Clear();
                }
                // The call is finished when nothing is queued and nothing is in flight.
                if (requests.Count == 0 && pending.Count == 0)
                {
                    done = true;
                }
                if(result.Count > responsesBeforeWrite && pending.Count == 0)
                {
                    // Stop early once more than responsesBeforeWrite results are held and nothing
                    // is in flight, so callers can write a batch to disk and call again with the
                    // returned queue; the remaining queued requests are handed back unsent.
                    done = true;
                }
                if (done) break;
                // Fills the free slots from the queue in order.
                while (true)
                {
                    // Start new threads only while fewer than requestThrottle (5) requests are
                    // pending and the result buffer is not over its limit, so at most five calls
                    // are ever in flight from one call of this method.
                    if (!(requests.Count != 0 && pending.Count < requestThrottle) || result.Count > responsesBeforeWrite) break;
                    APIRequest send = requests.Dequeue();
                    // Each request runs on its own thread and writes its own result field; the
                    // outer loop polls pending until result leaves the "No Response" state, so
                    // there is no join or wait here and the loop spins until a thread finishes.
                    Thread t = new Thread(send.sendRequest);
                    GC.Collect();
                    t.Start();
                    // Added to pending after it starts, so the next pass polls it.
                    pending.Add(send);
                }
            }
            log.writeLog("Returning " + result.Count + " results. " + requests.Count + " more requests to go.");
            // The queue returned is the one passed in, now holding any requests still unsent,
            // including new page requests.
            return new Tuple<List<T>, Queue<APIRequest>>(result, requests);
        }
        /// <summary>
        /// Turns each incoming request into one copy per site, in site order, so N requests and S
        /// sites give N*S requests. This costs one extra /Api/Sites call each time. The incoming
        /// queue is emptied.
        /// </summary>
        private Queue<APIRequest> addSiteToRequests(Queue<APIRequest> incoming)
        {
            // Sites are fetched synchronously, once per call, with no retry.
            APIRequest orgRequest = request.getCopy();
            log.writeLog("Requesting Organizations");
            orgRequest.setURL(url + "/Api/Sites");
            orgRequest.sendRequest();
            List<Site> allOrg = deserializeJson<List<Site>>(orgRequest.result);
            Queue<APIRequest> newRequests = new Queue<APIRequest>();
            // Requests are split in queue order: request A for sites 1 and 2 comes before request
            // B for those same sites.
            while (incoming.Count > 0)
            {
                APIRequest orig = incoming.Dequeue();
                foreach (Site site in allOrg)
                {
                    // Logs one line per site for each request, so N requests and S sites write N*S
                    // lines.
                    log.writeLog("Site for request: " + site.site_id.ToString() + ":" + site.site_name);
                    APIRequest oneRequest = orig.getCopy();
                    oneRequest.setSiteID(site.site_id);
                    newRequests.Enqueue(oneRequest);
                }
            }
            return newRequests;
        }
        /// <summary>
        /// Loads terms, limited to dateToRun when set and to one site when orgID is given; bySite
        /// splits the request per site only when no orgID is given.
        /// </summary>
        private List<Term> getTerms(string orgID = null)
        {
            Queue<APIRequest> termRequests = new Queue<APIRequest>();
            List<Term> results = new List<Term>();
            // Works on a copy, so the template is not changed; setURL resets any filters left on
            // it.
            APIRequest termRequest = request.getCopy();
            termRequest.setURL(url + "/Api/Terms");
            if(dateToRun != new DateTime()) termRequest.setDate(dateToRun);
            // When orgID is given, the request names that site.
            if (orgID != null) termRequest.setSiteID(orgID);
            termRequests.Enqueue(termRequest);
            if (bySite && orgID == null)
            {
                termRequests = addSiteToRequests(termRequests);
            }
            // Drains the queue in passes of about 1000 records until all pages are read.
            while (termRequests.Count > 0)
            {
                var response = getJsonResponses<Term>(termRequests, false, 1000);
                results.AddRange(response.Item1);
                termRequests = response.Item2;
            }
            return results;
        }
        /// <summary>
        /// Loads every student, page by page, filtered by dateToRun when set and split per site
        /// when bySite is on.
        /// </summary>
        private List<Student> getStudents()
        {
            List<Student> results = new List<Student>();
            Queue<APIRequest> studentRequests = new Queue<APIRequest>();

            // Copies the template and sets the URL first, so the date filter set after it
            // survives.
            APIRequest studentRequest = request.getCopy();
            studentRequest.setURL(url + "/Api/Students");
            if (dateToRun != new DateTime()) studentRequest.setDate(dateToRun);
            studentRequests.Enqueue(studentRequest);
            if (bySite)
            {
                studentRequests = addSiteToRequests(studentRequests);
            }
            while (studentRequests.Count > 0)
            {
                var response = getJsonResponses<Student>(studentRequests, false, 1000);
                results.AddRange(response.Item1);
                studentRequests = response.Item2;
            }
            return results;
        }      
        /// <summary>
        /// With no term, fetches the current roster (or the roster on dateToRun); with a term,
        /// fetches the roster between its start and end dates.
        /// </summary>
        private List<Roster> getSchedules(Term t = null)
        {
            List<Roster> results = new List<Roster>();
            Queue<APIRequest> rosterRequests = new Queue<APIRequest>();
            // Works on a copy; setURL clears any filter left on the template.
            APIRequest rosterRequest = request.getCopy();
            rosterRequest.setURL(url + "/Api/Roster");
            if (t == null)
            {
                if (dateToRun != new DateTime()) rosterRequest.setDate(dateToRun);
                rosterRequests.Enqueue(rosterRequest);
                log.writeLog("Requsting all current Schedules:" + rosterRequest.getURL());
            } else
            {
                log.writeLog(String.Format("Requesting Schedules for site {0}, between {1} and {2}", t.site_id, t.start_date, t.end_date));
                APIRequest holdRequest = rosterRequest.getCopy();
                // Term dates go in as the API's text.
                holdRequest.setStartDate(t.start_date);
                holdRequest.setEndDate(t.end_date);
                rosterRequests.Enqueue(holdRequest);
            }  
            // The site split runs after the date filters are set, so each site copy keeps them.
            if (bySite)
            {
                rosterRequests = addSiteToRequests(rosterRequests);
            }
            while (rosterRequests.Count > 0)
            {
                var response = getJsonResponses<Roster>(rosterRequests, false, 1000);
                results.AddRange(response.Item1);
                rosterRequests = response.Item2;
                GC.Collect();
            }
            return results;
        }
        /// <summary>
        /// Always refetches terms, so any list passed in is ignored. Only the first term whose type
        /// is "Full Year" sets the date range; if no term has that type, the queue stays empty and
        /// no sections are returned.
        /// </summary>
        private List<MasterSchedule> getSections(List<Term> terms = null)
        {
            List<MasterSchedule> results = new List<MasterSchedule>();
            Queue<APIRequest> scheduleRequests = new Queue<APIRequest>();
            terms = getTerms();
            APIRequest scheduleRequest = request.getCopy();
            scheduleRequest.setURL(url + "/Api/MasterSchedule");
            // terms has just been set by getTerms, which returns a list and not null, so this
            // enqueue does not run.
            if(terms == null) scheduleRequests.Enqueue(scheduleRequest);
            foreach (Term t in terms)
            {
                // Terms are checked in the order returned, so the first Full Year term in that
                // order wins, whatever its site.
                if (t.term_type != "Full Year") continue;
                APIRequest tempRequest = scheduleRequest.getCopy();
                tempRequest.setStartDate(t.start_date);
                tempRequest.setEndDate(t.end_date);
                scheduleRequests.Enqueue(tempRequest);
                break;
            }
            if (bySite)
            {
                scheduleRequests = addSiteToRequests(scheduleRequests);
            }
            while (scheduleRequests.Count > 0)
            {
                var response = getJsonResponses<MasterSchedule>(scheduleRequests, false, 1000);
                results.AddRange(response.Item1);
                scheduleRequests = response.Item2;
            }
            return results;
        }
        /// <summary>
        /// Loads enrollment rows, filtered by dateToRun when set and split per site when bySite is
        /// on.
        /// </summary>
        private List<Enrollment> getEnrollment()
        {
            Queue<APIRequest> enrollRequests = new Queue<APIRequest>();
            List<Enrollment> results = new List<Enrollment>();
            // Makes a copy and sets the URL first, then the date, as the other helpers do.
            APIRequest enrollRequest = request.getCopy();
            enrollRequest.setURL(url + "/Api/Enrollment");
            if (dateToRun != new DateTime()) enrollRequest.setDate(dateToRun);
            enrollRequests.Enqueue(enrollRequest);
            if (bySite) enrollRequests = addSiteToRequests(enrollRequests);
            while (enrollRequests.Count != 0)
            {
                Tuple<List<Enrollment>, Queue<APIRequest>> response = getJsonResponses<Enrollment>(enrollRequests, false, 1000);
                results.AddRange(response.Item1);
                enrollRequests = response.Item2;
            }
            return results;
        }
        /// <summary>
        /// One signed GET to the API. It holds the query parameters, the last response body in
        /// result, and an attempts count. Each instance is changed by the thread that sends it, so
        /// one instance must not be sent twice at the same time.
        /// </summary>
        private class APIRequest
        {
            /// <summary>
            /// The four keys are passed to OAuth.Download on each call and copied into every
            /// getCopy.
            /// </summary>
            private string consumerKey;
            private string consumerSecret;
            private string userKey;
            private string userSecret;
            /// <summary>
            /// Starts at 1; getJsonResponses sets 2 and up on copies made for later pages.
            /// </summary>
            private int pageNum;
            private string url;
            private string date;
            private string schoolYear;
            private string start_date;
            private string end_date;
            private string site_id;
            private string section_id;
            private string flag_code;
            /// <summary>
            /// Rebuilt by getURL each time it runs; sendRequest sends the value just built.
            /// </summary>
            private string urlWithPage;
            private string local_student_id;
            private string portal_username;
            /// <summary>
            /// Set only when a download succeeds, so a failed call leaves the previous value.
            /// </summary>
            private TimeSpan requestTime;
            /// <summary>
            /// Reads No Response while in flight, then holds the body, an empty string, or
            /// exception text plus the URL.
            /// </summary>
            public string result { get; set; }
            /// <summary>
            /// Incremented at the start of each sendRequest and reset to 0 in copies.
            /// </summary>
            public int attempts { get; set; }
            /// <summary>
            /// Added to the query only when not null; getCopy carries it over and setURL leaves it
            /// in place.
            /// </summary>
            public string session_type { get; set; }


            public APIRequest(string consumerKeyIn, string consumerSecretIn, string userKeyIn, string userSecretIn)
            {
                this.consumerKey = consumerKeyIn;
                this.consumerSecret = consumerSecretIn;
                this.userKey = userKeyIn;
                this.userSecret = userSecretIn;
                // Every filter starts as an empty string, which getURL treats as absent.
                this.pageNum = 1;
                this.date = "";
                this.portal_username = "";
                this.schoolYear = "";
                this.start_date = "";
                this.end_date = "";
                this.site_id = "";
                this.section_id = "";
                this.flag_code = "";
                this.result = "No Response";
                this.urlWithPage = "";
                this.local_student_id = "";
                this.attempts = 0;
            }
            public void sendRequest()
            {
                // Counting attempts before the download is what sets the 5-attempt limit in
                // getJsonResponses.
                attempts++;
                // Resetting to "No Response" marks the request as in flight for the polling loop
                // until the download finishes or fails.
                result = "No Response";
                urlWithPage = getURL();
                try
                {
                    // Times only the download; an exception skips the time update.
                    DateTime timeRequestStarted = DateTime.Now;
                    // The body is UTF-8 JSON.
                    result = Encoding.UTF8.GetString(OAuth.Download("GET", "HMAC-SHA1", urlWithPage, consumerKey, consumerSecret, userKey, userSecret));
                    DateTime timeRequestEnded = DateTime.Now;
                    this.requestTime = timeRequestEnded.Subtract(timeRequestStarted);
                }
                catch (Exception e)
                {
                    // On failure result holds the exception text plus the URL. This is not empty,
                    // so the caller tries to deserialize it, fails, and resends.
                    result = e.Message + "url:" + urlWithPage;
                }
            }
            public TimeSpan getRequestTime()
            {
                return this.requestTime;
            }
            public void setPageNum(int page)
            {
                this.pageNum = page;
            }
            /// <summary>
            /// Sent as local_student_id; callers pass the district student id.
            /// </summary>
            public void setStudentID(string stuID)
            {
                this.local_student_id = stuID;
            }
            /// <summary>
            /// Setting the URL clears every filter, the page and result, but keeps portal_username
            /// and session_type; set filters after calling this, never before.
            /// </summary>
            public void setURL(string urlIn)
            {
                this.url = urlIn;
                this.pageNum = 1;
                this.date = "";
                this.schoolYear = "";
                this.start_date = "";
                this.end_date = "";
                this.section_id = "";
                this.site_id = "";
                this.local_student_id = "";
                this.flag_code = "";
                this.result = "No Response";
            }
            public void setFlag(string flag)
            {
                this.flag_code = flag;
            }
            public void setSectionID(string sectionid)
            {
                this.section_id = sectionid;
            }
            public void setSiteID(string site)
            {
                this.site_id = site;
            }
            public void setPortalUsername(string portaluser)
            {
                this.portal_username = portaluser;
            }
            public void setSchoolYear(string year)
            {
                this.schoolYear = year;
            }
            public void setStartDate(string startDate)
            {
                this.start_date = startDate;
            }
            public void setEndDate(string endDate)
            {
                this.end_date = endDate;
            }
            public void setDate(DateTime dateIn)
            {
                // The date is kept as yyyy-MM-dd text, the form the query string uses.
                this.date = dateIn.ToString("yyyy-MM-dd");
            }
            /// <summary>
            /// Copies the keys and every filter onto a fresh request with attempts 0 and result "No
            /// Response". setURL runs first because it would clear the filters set after it.
            /// </summary>
            public APIRequest getCopy()
            {
                // The copy keeps the page number, so a copy of a page 3 request also asks for page
                // 3.
                APIRequest copy = new APIRequest(this.consumerKey, this.consumerSecret, this.userKey, this.userSecret);
                copy.setURL(this.url);
                copy.setStartDate(this.start_date);
                copy.setEndDate(this.end_date);
                // The stored date is parsed back with DateTime.Parse, which depends on the current
                // culture reading the yyyy-MM-dd form.
                if(this.date != "") copy.setDate(DateTime.Parse(this.date));
                copy.setFlag(this.flag_code);
                copy.setPageNum(this.pageNum);
                copy.setSchoolYear(this.schoolYear);
                copy.setSectionID(this.section_id);
                copy.setSiteID(this.site_id);
                copy.setStudentID(this.local_student_id);
                copy.setPortalUsername(this.portal_username);
                copy.session_type = this.session_type;
                return copy;
            }
            /// <summary>
            /// Builds the query string and always sends page and limit=1000. Values are appended
            /// without URL encoding. portal_username adds only "portal_username=true", whatever
            /// value was set.
            /// </summary>
            public string getURL()
            {
                // Page and limit always come first. With url ending in /Api/Terms, page 2 and date
                // 2024-03-15, this builds /Api/Terms?page=2&limit=1000&date=2024-03-15 after the
                // base.
                urlWithPage = url + "?page=" + pageNum + "&limit=1000";
                if (date != "") urlWithPage = urlWithPage + "&date=" + date;
                if (schoolYear != "") urlWithPage = urlWithPage + "&academic_year=" + schoolYear;
                if (start_date != "") urlWithPage = urlWithPage + "&start_date=" + start_date;
                if (end_date != "") urlWithPage = urlWithPage + "&end_date=" + end_date;
                if (site_id != "") urlWithPage = urlWithPage + "&site_id=" + site_id;
                if (section_id != "") urlWithPage = urlWithPage + "&section_id=" + section_id;
                if (flag_code != "") urlWithPage = urlWithPage + "&flag_code=" + flag_code;
                if (local_student_id != "") urlWithPage = urlWithPage + "&local_student_id=" + local_student_id;
                if (this.session_type != null) urlWithPage = urlWithPage + "&session_type=" + session_type;
                if (portal_username != "") urlWithPage = urlWithPage + "&portal_username=true";
                return urlWithPage;
            }
            public int getPageNumber()
            {
                return pageNum;
            }
        }
        /// <summary>
        /// The paging wrapper around every list response: the current page, the total page count,
        /// the record count and that page's records.
        /// </summary>
        public class RootObject<T>
        {
            /// <summary>
            /// page drives the fan-out: only a page 1 reply with num_pages above 1 queues more
            /// pages.
            /// </summary>
            public int page { get; set; }
            public int num_pages { get; set; }
            /// <summary>
            /// A value of 0 stops the fan-out for this reply.
            /// </summary>
            public int num_results { get; set; }
            public List<T> results { get; set; }
        }
        /// <summary>
        /// Role row from /Api/UserRoles. Its user_id is an int while Users.user_id is text, so the
        /// staff export matches the two through ToString.
        /// </summary>
        public class UserRole
        {
            public int user_id { get; set; }
            public string district_user_id { get; set; }
            public string site_id { get; set; }
            public string academic_year { get; set; }
            public string term_id { get; set; }
            public string role_id { get; set; }
            public string role_name { get; set; }

        }
        /// <summary>
        /// Student record from /Api/Students. The export keys enrollment by student_id and
        /// attendance by district_student_id.
        /// </summary>
        public class Student
        {
            public string student_id { get; set; }
            public string district_student_id { get; set; }
            public string state_student_id { get; set; }
            public string last_name { get; set; }
            public string first_name { get; set; }
            public string middle_name { get; set; }
            public string username { get; set; }
            public string email { get; set; }
            public string birth_date { get; set; }
            public string gender { get; set; }
            public string ethnicity_1 { get; set; }
            public string ethnicity_2 { get; set; }
            public string ethnicity_3 { get; set; }
            public object ethnicity_4 { get; set; }
            public object ethnicity_5 { get; set; }
            public string is_hispanic { get; set; }
            public string primary_language { get; set; }
            public string correspondence_language { get; set; }
            public object language_fluency { get; set; }
            public object reclassification_date { get; set; }
            public string primary_disability { get; set; }
            public string us_entry_date { get; set; }
            public string school_entry_date { get; set; }
            public string district_entry_date { get; set; }
            public object parent_education_level { get; set; }
            public string birth_city { get; set; }
            public string birth_state { get; set; }
            public string birth_country { get; set; }
            public string academic_year { get; set; }
            public string cellphone { get; set; }
        }
        /// <summary>
        /// Enrollment row; its site_id, grade_level_id and birth_date fill the per-enrollment
        /// student rows.
        /// </summary>
        public class Enrollment
        {
            public string student_id { get; set; }
            public string district_student_id { get; set; }
            public string state_student_id { get; set; }
            public string last_name { get; set; }
            public string first_name { get; set; }
            public string middle_name { get; set; }
            public string birth_date { get; set; }
            public string site_id { get; set; }
            public string entry_date { get; set; }
            public string leave_date { get; set; }
            public string grade_level_id { get; set; }
            public string academic_year { get; set; }
            public string is_primary_ada { get; set; }
            public string attendance_category { get; set; }
            public string enrollment_exit_reason { get; set; }
            public string session_type_id { get; set; }
        }
        public class Users
        {
            public string user_id { get; set; }
            public string district_user_id { get; set; }
            public string last_name { get; set; }
            public string first_name { get; set; }
            public string middle_name { get; set; }
            public string birth_date { get; set; }
            public string gender { get; set; }
            public string email1 { get; set; }
            public string email2 { get; set; }
            public string phone1 { get; set; }
            public string phone2 { get; set; }
            public string username { get; set; }
            public string state_user_id { get; set; }
            public object suffix { get; set; }
            public string name_former_last { get; set; }
            public string name_former_first { get; set; }
            public string name_former_middle { get; set; }
            public string primary_ethnicity { get; set; }
            public string is_hispanic { get; set; }
            public string address { get; set; }
            public string city { get; set; }
            public object state { get; set; }
            public string zip { get; set; }
            public string job_title { get; set; }
            public string staff_education_level { get; set; }
            public string hire_date { get; set; }
            public string exit_date { get; set; }
            public string active { get; set; }
        }
        public class Roster
        {
            public string student_id { get; set; }
            public string district_student_id { get; set; }
            public string state_student_id { get; set; }
            public string last_name { get; set; }
            public string first_name { get; set; }
            public string middle_name { get; set; }
            public string birth_date { get; set; }
            public string section_id { get; set; }
            public string site_id { get; set; }
            public string course_id { get; set; }
            public string user_id { get; set; }
            public string entry_date { get; set; }
            public string leave_date { get; set; }
            public string grade_level_id { get; set; }
            public string academic_year { get; set; }
            public string session_type_id { get; set; }
        }
        /// <summary>
        /// Term row; throughout this class, start_date and end_date are split on '-' as year, month
        /// and day.
        /// </summary>
        public class Term
        {
            public string term_id { get; set; }
            public string site_id { get; set; }
            public string term_name { get; set; }
            public string term_num { get; set; }
            public string start_date { get; set; }
            public string end_date { get; set; }
            /// <summary>
            /// Only the value Full Year is used, to pick the date range for sections.
            /// </summary>
            public string term_type { get; set; }
            public string session_type_id { get; set; }
            public string session_type { get; set; }
            public string academic_year { get; set; }
            public object district_term_id { get; set; }
        }
        /// <summary>
        /// Site row from /Api/Sites; site_id is what addSiteToRequests and the per-site cases set
        /// on requests.
        /// </summary>
        public class Site
        {
            public string site_id { get; set; }
            public string site_name { get; set; }
            public string state_school_id { get; set; }
            public string start_grade_level_id { get; set; }
            public string end_grade_level_id { get; set; }
            public string site_type_name { get; set; }
            public string address { get; set; }
            public object address2 { get; set; }
            public string city { get; set; }
            public string state { get; set; }
            public string zip { get; set; }
            public object local_site_code { get; set; }
            public object num_hours { get; set; }
            public object num_weeks { get; set; }
            public string parent_site_id { get; set; }
        }
        public class GradeLevel
        {
            public string grade_level_id { get; set; }
            public string short_name { get; set; }
            public string long_name { get; set; }
            public string standard_age { get; set; }
            public string state_id { get; set; }
            public string sort_order { get; set; }
        }
        /// <summary>
        /// Holds comma-separated site ids, split into one export row each.
        /// </summary>
        public class Course
        {
            public string course_id { get; set; }
            public string school_course_id { get; set; }
            public string long_name { get; set; }
            public string short_name { get; set; }
            public string department_name { get; set; }
            public string start_grade_level_id { get; set; }
            public string end_grade_level_id { get; set; }
            public string site_ids { get; set; }
            public string is_active { get; set; }
            public string weight { get; set; }
            public string description { get; set; }
            public string credits { get; set; }
            public string has_variable_credits { get; set; }
            public string max_credits { get; set; }
            public string is_specialed { get; set; }
            public string max_capacity { get; set; }
            public string is_intervention { get; set; }
            public string nclb_instructional_level { get; set; }
            public string course_content { get; set; }
            public string educational_service { get; set; }
            public string instructional_strategy { get; set; }
            public string program_funding_source { get; set; }
            public string cte_funding_provider { get; set; }
            public string tech_prep { get; set; }
        }
        /// <summary>
        /// primary_teacher equal to t marks the rows written by the Section export.
        /// </summary>
        public class MasterSchedule
        {
            public string section_id { get; set; }
            public string district_section_id { get; set; }
            public string site_id { get; set; }
            public string term_id { get; set; }
            public string term_name { get; set; }
            public string course_id { get; set; }
            public string user_id { get; set; }
            public string period { get; set; }
            public string academic_year { get; set; }
            public string room_number { get; set; }
            public string session_type_id { get; set; }
            public string district_term_id { get; set; }
            public string quarter_num { get; set; }
            public string user_start_date { get; set; }
            public string user_end_date { get; set; }
            public string primary_teacher { get; set; }
            public string hqtcc { get; set; }
        }
        /// <summary>
        /// One shape serves both daily and section attendance. Daily rows also carry address and
        /// contact phone, which the Students export reads.
        /// </summary>
        public class Attendance
        {
            /// <summary>
            /// Rows flagged + are left out of the single-student lookup.
            /// </summary>
            public string flag_code { get; set; }
            public string flag_title { get; set; }
            public string date { get; set; }
            public string site_id { get; set; }
            public string last_name { get; set; }
            public string first_name { get; set; }
            public string middle_name { get; set; }
            public string district_student_id { get; set; }
            public string birth_date { get; set; }
            public string gender { get; set; }
            public string section_id { get; set; }
            public string course_id { get; set; }
            public string course_short_name { get; set; }
            public string contact_first_name { get; set; }
            public string contact_middle_name { get; set; }
            public string contact_last_name { get; set; }
            public string contact_name_suffix { get; set; }
            public string contact_email_address { get; set; }
            public string contact_name_prefix { get; set; }
            public string contact_gender { get; set; }
            public string contact_birth_date { get; set; }
            public bool email_opt_out { get; set; }
            public string contact_type_code { get; set; }
            public string contact_type { get; set; }
            public string correspondence_language_code { get; set; }
            public string correspondence_language { get; set; }
            public string marital_status_code { get; set; }
            public string marital_status { get; set; }
            public string address { get; set; }
            public string address_2 { get; set; }
            public string city { get; set; }
            public string zip { get; set; }
            public string state { get; set; }
            public string household_name { get; set; }
            public string local_dwelling_block_id { get; set; }
            public string dwelling_block_name { get; set; }
            public string contact_phone { get; set; }
            public string contact_phone_type_code { get; set; }
            public string contact_phone_type { get; set; }
            public string timeblocks { get; set; }
            public string teacher_last_name { get; set; }
            public string teacher_first_name { get; set; }
        }
        /// <summary>
        /// Flag row from /Api/Attendance/Flags; codes + and 0 are excluded from the full attendance
        /// walk.
        /// </summary>
        public class AttendanceFlag
        {
            public string flag_code { get; set; }
            public string flag_title { get; set; }
            public string char_code { get; set; }
            public string precedence { get; set; }
            public bool is_present { get; set; }
            public bool is_excused { get; set; }
            public bool is_reconciled { get; set; }
            public bool is_tardy { get; set; }
            public bool is_extreme { get; set; }
            public bool is_truancy { get; set; }
            public bool is_suspension { get; set; }
            public bool is_verified { get; set; }
        }
        /// <summary>
        /// section_id links a score to its organization through the section map.
        /// </summary>
        public class GradebookScores
        {
            public string local_student_id { get; set; }
            public string gradebook_name { get; set; }
            public string assignment_name { get; set; }
            public string category_name { get; set; }
            public string is_excused { get; set; }
            public string is_missing { get; set; }
            public string points { get; set; }
            public string score { get; set; }
            public string percentage { get; set; }
            public string use_for_calc { get; set; }
            public string use_for_aggregate { get; set; }
            public string use_category_weights { get; set; }
            public string last_updated { get; set; }
            public string calculated_at { get; set; }
            public string mark { get; set; }
            public string entry { get; set; }
            public string section_id { get; set; }
            public string section_name { get; set; }
            public string school_course_id { get; set; }
        }
        /// <summary>
        /// Contact row from /Api/StudentContacts, fetched one site at a time.
        /// </summary>
        public class Parent
        {
            public string student_id { get; set; }
            public string district_student_id { get; set; }
            public string site_id { get; set; }
            public string correspondence_language_code { get; set; }
            public string contact_id { get; set; }
            public string contact_first_name { get; set; }
            public string contact_middle_name { get; set; }
            public string contact_last_name { get; set; }
            public string contact_name_prefix { get; set; }
            public string contact_name_suffix { get; set; }
            public string address { get; set; }
            public string address_2 { get; set; }
            public string city { get; set; }
            public string state { get; set; }
            public string zip { get; set; }
            public string contact_email_address { get; set; }
            public string home_phone_1 { get; set; }
            public string home_phone_2 { get; set; }
            public string work_phone_1 { get; set; }
            public string work_phone_2 { get; set; }
            public string mobile_phone_1 { get; set; }
            public string mobile_phone_2 { get; set; }
            public string primary_phone { get; set; }
            public string resides_with { get; set; }
            public string legal_guardian { get; set; }
            public string emergency_contact { get; set; }
            public string is_primary { get; set; }
        }
        /// <summary>
        /// Row from /Api/StudentParents, requested with portal_username=true.
        /// </summary>
        public class StudentParents
        {
            public string site_id { get; set; }
            public string local_student_id { get; set; }
            public string contact_id { get; set; }
            public string last_name { get; set; }
            public string first_name { get; set; }
            public string middle_name { get; set; }
            public string name_prefix { get; set; }
            public string language_id { get; set; }
            public string address { get; set; }
            public string address_2 { get; set; }
            public string city { get; set; }
            public string state { get; set; }
            public string zip { get; set; }
            public string email_address { get; set; }
            public string home_phone_1 { get; set; }
            public object home_phone_2 { get; set; }
            public string work_phone_1 { get; set; }
            public object work_phone_2 { get; set; }
            public object mobile_phone_1 { get; set; }
            public object mobile_phone_2 { get; set; }
            public object portal_username { get; set; }
        }
        /// <summary>
        /// A grade is written only when its timeframe dates equal a term's dates exactly.
        /// </summary>
        public class Grades
        {
            public string local_student_id { get; set; }
            public string gradebook_name { get; set; }
            public string possible_points { get; set; }
            public string points_earned { get; set; }
            public string percentage { get; set; }
            public string mark { get; set; }
            public string color { get; set; }
            public string missing_count { get; set; }
            public string assignment_count { get; set; }
            public string zero_count { get; set; }
            public string excused_count { get; set; }
            public string timeframe_start_date { get; set; }
            public string timeframe_end_date { get; set; }
            public string calculated_at { get; set; }
            public string section_id { get; set; }
            public string section_name { get; set; }
            public string school_course_id { get; set; }
        }
    }
}
