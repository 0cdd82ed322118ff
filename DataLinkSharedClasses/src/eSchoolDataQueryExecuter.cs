/*
 * Pulls records from a paged REST API with an OAuth2 bearer token and turns them into flat Flex or
 * Reach objects written to a file, or into header-plus-rows reports for a single student. The
 * constructor derives the base URL and gets a token. requestAll follows pagingInfo.nextPage and
 * gathers every list found in each page's RootObject, while ThreadedSender runs many single-page
 * GETs on worker threads for per-record endpoints. executeQueryAndCreateFile picks an export by
 * name, joins several endpoints through dictionaries keyed by ids, and passes the objects to
 * FlexObject.getFlexFile or ReachObject.getReachFile before createFile. The base URL and client
 * credentials are static, so every instance and every ThreadedSender shares the values set by the
 * last constructor call.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Linq;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace DataLinkSharedClasses
{
    /// <summary>
    /// Provides the QueryExecuter overrides testConnection, executeQuery and
    /// executeQueryAndCreateFile. The log and createFile members it calls are not declared here and
    /// come from the base class. Every request goes through requestAll, one page at a time, or
    /// through ThreadedSender, many first pages at once; both send the token held by this instance.
    /// </summary>
    public class eSchoolDataQueryExecuter : QueryExecuter
    {
        /// <summary>
        /// The bearer token for every request this instance makes. The constructor sets it once.
        /// When the token response has no access_token it holds the marker text "No token
        /// recieved", which testConnection and executeQueryAndCreateFile compare against by exact
        /// string. ThreadedSender receives a copy of it and refreshes only its own copy.
        /// </summary>
        private string token;
        /// <summary>
        /// Base address made of the first four slash-separated parts of the host argument, which
        /// ends just before the version segment. It is static, so a later constructor call changes
        /// it for all instances and for ThreadedSender.GetNewToken, which reads it directly.
        /// </summary>
        private static string url;
        /// <summary>
        /// Static like url, so GetNewToken can request a fresh token without a reference to the
        /// instance. A second executer built with other credentials replaces these for both
        /// executers.
        /// </summary>
        public static string clientId { get; set; }
        public static string clientSecret { get; set; }
        /// <summary>
        /// Copied from token before the marker substitution below, so it stays null, not the marker
        /// text, when no token arrived.
        /// </summary>
        public string newToken { get; set; }

        /// <summary>
        /// The host must split on '/' into at least four parts, or the indexing below throws
        /// IndexOutOfRangeException. url has to be set before the token call because the token
        /// address is built from it.
        /// </summary>
        public eSchoolDataQueryExecuter(string host, string client_id, string client_secret)
        {
            //takes the host which should be user input in the form https://host/api/v1
            string[] splitUrl = host.Split('/'); 
            url = splitUrl[0] + "/" + splitUrl[1] + "/" + splitUrl[2] + "/" + splitUrl[3];
            clientId = client_id;
            clientSecret = client_secret;

            //gets the token to pass when using the JSON method
            string results = OAuth.getOauth2Token(url + "/v1/auth/token", client_id, client_secret, "grant_type=client_credentials");

            // The token endpoint's JSON is read as a flat string-to-string map. TryGetValue leaves
            // token null when access_token is absent, and the null check below then swaps in the
            // marker text.
            Dictionary<string, string> myDeserializedClass = JsonConvert.DeserializeObject<Dictionary<string, string>>(results);
            myDeserializedClass.TryGetValue("access_token", out token);
            // Taking this copy before the check keeps newToken null rather than the marker, so it
            // shows a missing token only as null.
            newToken = token;
            if (token == null)
            {
                token = "No token recieved";
            }
           
        }

        /// <summary>
        /// Sends no request. It only compares the token from the constructor with the marker text
        /// and writes one of two log lines.
        /// </summary>
        public override void testConnection()
        {
            //biggest error we can find is not getting an updated token, so checking if that property exist
            if (token == "No token recieved")
            {
                log.writeLog("Error: Didn't recieve token. Check client Id, client secret, and URL", false);
            }
            else
                log.writeLog("Connection is working", false);

        }

        //this method takes the data from the paging info and turns it into one list
        //there is an option to change the page size, as long as this value is changed in eSchoolDataQueryExecuter.cs
        public List<object> requestAll(string fullUrl, int pageSize = 500000)
        {
            // Returns the items of every page as one flat list of objects. Callers turn it into
            // typed lists with Cast<T>().ToList(), which throws InvalidCastException if a page
            // filled a list of another type than the caller expects.
            APIRequest request;
            List<object> longList = new List<object>();
            string[] splitFullUrl;

            // pageSize is made the first query parameter. Example: ".../students?x=1" with 500
            // becomes ".../students?pageSize=500&x=1", and ".../students" becomes
            // ".../students?pageSize=500". When a URL holds more than one '?', only the text
            // between the first and second is kept after the inserted parameter.
            if (fullUrl.Contains('?'))
            {
                splitFullUrl = fullUrl.Split('?');
                fullUrl = splitFullUrl.First() + "?pageSize=" + pageSize + "&" + splitFullUrl[1];
            }
            else
            {
                fullUrl = fullUrl + "?pageSize=" + pageSize;
            }
            //loops to get all data on the url
            while (true)
            {
                
                // Pages are fetched one after another on the calling thread with the constructor's
                // token. A failed request comes back as error text in result, not as an exception,
                // and that text then fails to parse below.
                request = new APIRequest(fullUrl, token);
                request.sendRequest();

                RootObject myDeserializedClass = deserializeJson<RootObject>(request.result);
                // A page that does not parse (an HTTP error's status and body, or a network
                // error's message) fails the request with that text.
                if (myDeserializedClass == null)
                    throw new WebException(request.result);
                // Paging is handled through reflection over RootObject, so no endpoint-specific
                // code is needed. Whichever list property the page's JSON filled is the one whose
                // items get appended.
                PropertyInfo[] myPropertyInfo;

              
                    // Every public property of the page object is visited. The cast to
                    // IEnumerable<object> works for each list because every list in RootObject
                    // holds a class type, and IEnumerable<T> is covariant for reference types.
                    myPropertyInfo = myDeserializedClass.GetType().GetProperties();
                foreach (PropertyInfo property in myPropertyInfo)
                {
                    // pagingInfo is the one property of RootObject that is not a list, so it must
                    // be skipped before the cast below.
                    if(property.Name != "pagingInfo")
                    {
                        if(property.GetValue(myDeserializedClass) != null) { 
                            object value = property.GetValue(myDeserializedClass);
                            IEnumerable<object> values = (IEnumerable<object>)value;
                            longList.AddRange(values);
                        }
                    }
                    
                }
                // Paging ends when a page has no pagingInfo or no nextPage. Otherwise nextPage is
                // used unchanged as the whole URL of the next request, with no pageSize added
                // again.
                if(myDeserializedClass.pagingInfo != null)
                    if (myDeserializedClass.pagingInfo.nextPage != null)
                        fullUrl = myDeserializedClass.pagingInfo.nextPage;
                    else
                        break;
                else
                    break;
                   
                
            }
            // An endpoint whose pages fill no lists yields an empty list, never null. A page that
            // fails to parse throws before anything is returned, and the items gathered so far are
            // lost.
            return longList;
        }

        //----------------------------ESCHOOLDATA QUERY REPORTS-----------------------------------------//
        //┌----------------------------------------------------------------------------┐
        //|     To create a query report, first create a query in the eSchoolData web  |
        //|    app and note the URL which is used in the executeQueryAndCreateFile     |
        //|    method. Then add a new if statement in the name variable switch to      |
        //|    that of the DLTypeName from eSchool.                                    |
        //└----------------------------------------------------------------------------┘
        //this method is to return the DL report created while the sync is running.
        //it is the second method called in the sync 
        public override IEnumerable<Object> executeQuery(string query, bool sisCentral = false)
        {
            // query is a JSON object with string values such as studentid, sectionid and type. A
            // key that is absent leaves its local null, and a null type matches no case and falls
            // to the default branch, which returns an empty header list and an empty row list.
            Dictionary<string, string> myDeserializedObject = deserializeJson<Dictionary<string, string>>(query);
            string studentid = "";

            myDeserializedObject.TryGetValue("studentid", out studentid);
            string organizationId = "";
            myDeserializedObject.TryGetValue("organizationid", out organizationId);
            string sectionid = "";
            myDeserializedObject.TryGetValue("sectionid", out sectionid);
            string type = "";
            myDeserializedObject.TryGetValue("type", out type); 

            //This method creates a hash of students along with thier databased ID to use in the returning of the results
            Dictionary<string, Student> students = GetStudents();
            // GetStudents downloads every student on each call, whatever the type, and keys them
            // by student number. A query without studentid throws ArgumentNullException at the
            // lookup below, because dictionary keys cannot be null.
            Student student;
            // The student is looked up by idNumber, the student number, not the internal id. An
            // unknown number leaves student null, and no grade row then matches.
            students.TryGetValue(studentid, out student);
            string eSchoolId = student?.id.ToString();

            // Rows are object arrays. The first entry added is the header row, which the return
            // statement splits off from the data rows.
            List<object[]> results = new List<object[]>();
            switch (type) {
                case "Grades":
                    // All marking period marks in the system are fetched, not only this student's
                    // marks. The rows are filtered by studentId inside the loop further down.
                    var markingPeriodMarks = requestAll(url + "/v1/markingPeriodMarks", 500000);
                    List<MarkingPeriodMark> allMarkingPeriodMarks = markingPeriodMarks.Cast<MarkingPeriodMark>().ToList();
                    var markingPeriods = requestAll(url + "/v1/markingPeriods", 500000);
                    List<MarkingPeriod> allMarkingPeriods = markingPeriods.Cast<MarkingPeriod>().ToList();
                    var semesters = requestAll(url + "/v1/semesters", 500000);
                    List<Semester> allSemesters = semesters.Cast<Semester>().ToList();
                    // From here on, studentid holds the internal id (null for an unknown
                    // student), so the comparison below is against mpm.studentId.
                    studentid = student?.id.ToString();
                    // The header's four columns line up with the four values of each data row
                    // added below: mark name, numeric mark, section id and term name.
                    results.Add(new object[] { "overallGrade", "percent", "sectionid", "termName" });
                    Dictionary<int, string> markingPeriodNameHash = new Dictionary<int, string>();
                    Dictionary<int, string> semesterNameHash = new Dictionary<int, string>();

                    // When two marking periods share an id, the first name read is kept.
                    foreach (MarkingPeriod mp in allMarkingPeriods) {
                        if (!markingPeriodNameHash.ContainsKey(mp.id)) {
                            markingPeriodNameHash[mp.id] = mp.name;
                        }
                    }
                    // Semester names are built from the display text. For example, display "1"
                    // gives "Semester 1". When two semesters share an id, the first one read is
                    // kept.
                    foreach(Semester sem in allSemesters) {
                        if (!semesterNameHash.ContainsKey(sem.id)) {
                            semesterNameHash[sem.id] = "Semester " + sem.display;
                        }
                    }
                    foreach (MarkingPeriodMark mpm in allMarkingPeriodMarks) {
                        string termName = "";
                        // A mark's markingPeriodId is looked up among marking periods first and
                        // then among semester ids, so an id present in both maps takes the marking
                        // period's name. An id in neither map leaves termName empty and writes a
                        // log line for that mark, whichever student it belongs to.
                        if (markingPeriodNameHash.ContainsKey(mpm.markingPeriodId)) {
                            markingPeriodNameHash.TryGetValue(mpm.markingPeriodId, out termName);
                        }
                        else if (semesterNameHash.ContainsKey(mpm.markingPeriodId)) {
                            semesterNameHash.TryGetValue(mpm.markingPeriodId, out termName);
                        }
                        else {
                            log.writeLog("does not contain key: " + mpm.markingPeriodId.ToString(), false);
                        }
                        // Worked example: the query gives student number 1001, whose internal id
                        // is 57. After the reassignment above studentid is "57", so a mark with
                        // studentId 57 produces a row of its mark name, numeric value, section id
                        // and term name. Marks of other students only take part in the term lookup
                        // above.
                        if (mpm.studentId.ToString() == studentid) {
                            results.Add(new object[] { mpm.mark.name, mpm.mark.numeric, mpm.sectionId, termName.TrimEnd() });
                        }
                    }
                    
                    break;
                case "Assignments":
                    // The eleven header columns are in the same order as the values of the row
                    // built for each assignment at the end of this case.
                    results.Add(new object[] { "assignmentid", "description", "type",
                            "sectionid", "assignedDate", "dueDate", "possible", "points", "studentinternalID", "grade","weight" });
                    // sectionid from the query is placed into the path as it was given. This
                    // request, and the marks requests below, cover only that one section.
                    var assignments = requestAll(url + "/v1/sections/" + sectionid + "/assignments", 500000);
                    List<Assignment> allAssignments = assignments.Cast<Assignment>().ToList();
                    // Marks are requested once for each marking period returned, so this case
                    // makes one paged request per marking period in addition to the fixed ones.
                    var markingPeriodResults = requestAll(url + "/v1/markingperiods", 500000);
                    List<MarkingPeriod> markingPeriodList = markingPeriodResults.Cast<MarkingPeriod>().ToList();
                    List<AssignmentMark> allAssignmentMarks = new List<AssignmentMark>();
                   

                    foreach (MarkingPeriod markingPeriod in markingPeriodList) {
                        allAssignmentMarks.AddRange(requestAll(url + "/v1/sections/" + sectionid + "/assignmentMarks?markingPeriodId=" + markingPeriod.id, 500000).Cast<AssignmentMark>().ToList());
                    }

                    // Here studentid still holds the student number from the query. The loop below
                    // compares it with each returned idNumber and, on the first match, replaces it
                    // with the internal id, so that the marks filter compares against studentId.
                    var allStudents = requestAll(url + "/v1/students/LocalId/" + studentid, 500000);
                    List<Student> allStudentsList = allStudents.Cast<Student>().ToList();
                    var allCategories = requestAll(url + "/v1/categories", 500000);
                    List<Category> allCategoryList = allCategories.Cast<Category>().ToList();
                    Dictionary<string, AssignmentMark> allMarksDictionary = new Dictionary<string, AssignmentMark>();
                    Dictionary<int, Category> allCategoryDictionary = new Dictionary<int, Category>();

                    foreach(Student stu in allStudentsList) {
                        if(stu.idNumber == studentid) {
                            studentid = stu.id.ToString();
                            break;
                        }
                    }
                    // Categories are keyed by id. A later category with the same id replaces the
                    // earlier one.
                    foreach (Category cat in allCategoryList)
                        allCategoryDictionary[cat.id] = cat;

                    // Only this student's marks are kept, one per assignment. The first mark found
                    // for an assignment id wins, and marks were gathered in marking period order.
                    foreach (AssignmentMark am in allAssignmentMarks)
                        if (am.studentId.ToString() == studentid) {
                            if(!allMarksDictionary.ContainsKey(am.assignmentId.ToString())) {
                                allMarksDictionary[am.assignmentId.ToString()] = am;
                            }
                        }
                            

                    // Every assignment of the section gets a row, whether or not the student has a
                    // mark for it, so the row count equals the assignment count.
                    foreach (Assignment assignment in allAssignments) {
                        Category assignCategory;
                        allCategoryDictionary.TryGetValue(assignment.categoryId, out assignCategory);
                        // When the student has no mark for an assignment, this empty
                        // AssignmentMark is what gets written: its nullable score prints as an
                        // empty string, studentId prints as 0 and alpha stays null.
                        AssignmentMark assignmentMarkScore = new AssignmentMark();
                        if (allMarksDictionary.ContainsKey(assignment.id.ToString()))
                            allMarksDictionary.TryGetValue(assignment.id.ToString(), out assignmentMarkScore);
                        // An assignment in a category not in the list has no type and no weight.
                        results.Add(new object[] { assignment.id.ToString(), assignment.name, assignCategory?.name,
                            sectionid, assignment.publishedDate, assignment.dueDate, assignment.maxPoints.ToString(), assignmentMarkScore.score.ToString(), assignmentMarkScore.studentId.ToString(), assignmentMarkScore.alpha, assignCategory?.weight.ToString()});
                    }
                    
                    break;
                default:
                    break;
            }
            
            // The service reads a list holding the header row, then a list of the rows.
            return new List<object> { results.Take(1).ToList<object>(), results.Skip(1).ToList<object>() };
            //-----------------------END ESCHOOLDATA QUERY REPORTS-----------------------------------------//
        }

        /// <summary>
        /// Maps each student number (idNumber) to its Student, over every page of /v1/students.
        /// When two students share a number, the first one read is kept. executeQuery looks up its
        /// studentid in this map.
        /// </summary>
        private Dictionary<string, Student> GetStudents() {
            //creates a hash of students in the program. This method is called when getting grades and assignments for a particular student
            Dictionary<string, Student> currentStudents = new Dictionary<string, Student>();
            var students = requestAll(url + "/v1/students", 500000);
            List<Student> allStudents = students.Cast<Student>().ToList();

            foreach (Student student in allStudents) {
                if (!currentStudents.ContainsKey(student.idNumber)) {
                    currentStudents[student.idNumber] = student;
                }
            }
            return currentStudents;
        }
        
        /// <summary>
        /// Builds one FlexAssignment for each assignment in every section. Sections and categories
        /// come from paged requests, and the per-section assignment lists come from ThreadedSender
        /// in parallel. Both the Assignment and AssignmentScores exports start from this list.
        /// </summary>
        private List<FlexObject.FlexAssignment> getAssignments() {
            //gets sections, categories and assignments for the assignment flex format
            var allSections = requestAll(url + "/v1/sections", 500000);
            List<Section> sectionList = allSections.Cast<Section>().ToList();
            var allCategories = requestAll(url + "/v1/categories", 500000);
            List<Category> categoryList = allCategories.Cast<Category>().ToList();
            Dictionary<int, Category> allCategoryDictionary = new Dictionary<int, Category>();
           
            // Categories are keyed by id, and a later duplicate replaces the earlier one. Each
            // assignment's categoryId is looked up here for weight and type.
            foreach (Category cat in categoryList)
                allCategoryDictionary[cat.id] = cat;

            // sectionSchoolids carries each section's school id to the FlexAssignment objects. The
            // assignments responses themselves hold no school.
            Dictionary<int, int> sectionSchoolids = new Dictionary<int, int>();
            Dictionary<int, List<Assignment>> allAssignments = new Dictionary<int, List<Assignment>>();

            // The sender gets a copy of this instance's token and refreshes only that copy, never
            // this.token.
            ThreadedSender sender = new ThreadedSender(token);
            
            //queues one assignment request per section and remembers each section's school
            foreach (Section section in sectionList) {
                sectionSchoolids[section.id] = section.schoolId;
                // The doubled braces put a literal {id} into the interpolated string, and Replace
                // then swaps in the section id, giving url +
                // "/v1/sections/42/assignments?pageSize=50000" for section 42. sendQueue fetches
                // only that one page per section, so pageSize bounds how many assignments a
                // section can contribute.
                string thisUrl = $"{url}/v1/sections/{{id}}/assignments?pageSize=50000".Replace("{id}", section.id.ToString());
                sender.urlsToSend.Enqueue(thisUrl);
            }
            //This will get the responses consiting of urls and a json string associated with each url.
            log.writeLog($"Sending assignment requests...", false);
            // Responses arrive in completion order, not queue order, which is why each body comes
            // paired with its URL. A request that failed has no pair in the list, so its section
            // contributes nothing.
            List<Tuple<string, string>> allResponses = sender.sendQueue();

            //the section id is read back from the url each response came from
            foreach (Tuple<string, string> outcome in allResponses) {
                // Splitting on '/' gives the scheme with its colon, an empty part, the host, the
                // path segment kept in url, "v1", "sections" and then the id, so index 6 is the
                // section id. This depends on url having exactly the four parts the constructor
                // keeps.
                string sectionId = outcome.Item1.Split('/')[6];
                // Each body is one page parsed into RootObject, and assignments is the list it
                // fills. A section whose response has no assignments list gets no entry in
                // allAssignments.
                var myDeserializedClass = deserializeJson<RootObject>(outcome.Item2);
                //add the assignments to matching sectionID
                if (myDeserializedClass.assignments != null)
                    allAssignments[Convert.ToInt32(sectionId)] = myDeserializedClass.assignments;
            }
            //create assignment objects
            List<FlexObject.FlexAssignment> assignments = new List<FlexObject.FlexAssignment>();
            foreach (KeyValuePair<int, List<Assignment>> kvp in allAssignments) {
                foreach (Assignment assign in kvp.Value) {
                    FlexObject.FlexAssignment newFlexAssign = new FlexObject.FlexAssignment();
                    int schoolid;
                    Category category;

                    // TryGetValue leaves schoolid at 0 when the section is missing from the map,
                    // so organizationid becomes "0".
                    sectionSchoolids.TryGetValue(kvp.Key, out schoolid);
                    allCategoryDictionary.TryGetValue(assign.categoryId, out category);

                    newFlexAssign.organizationid = schoolid.ToString();
                    newFlexAssign.sectionid = kvp.Key.ToString();
                    newFlexAssign.assignmentid = assign.id.ToString();
                    newFlexAssign.description = assign.name;
                    newFlexAssign.possible = assign.maxPoints.ToString();
                    // An assignment whose category is unknown leaves category null, and so no
                    // weight and no type.
                    newFlexAssign.weight = category?.weight.ToString();
                    newFlexAssign.type = category?.name;
                    DateTime dueDate;
                    DateTime publishedDate;
                    // A due or published date that does not parse leaves DateTime.MinValue, which
                    // is then written as the date.
                    DateTime.TryParse(assign.dueDate, out dueDate);
                    newFlexAssign.dueDate = dueDate;
                    DateTime.TryParse(assign.publishedDate, out publishedDate);
                    newFlexAssign.assignedDate = publishedDate;

                    assignments.Add(newFlexAssign);
                }
            }
            return assignments;

        }
        /// <summary>
        /// Returns the id of the first school year flagged isCurrentYear, or 0 when none is
        /// flagged. Callers treat 0 as no filter, so the Section and Term exports then include
        /// every year.
        /// </summary>
        private int getCurrentSchoolYearID() {
            var allSchoolYears = requestAll(url + "/v1/schoolYears", 500000);
            List<SchoolYear> schoolYearList = allSchoolYears.Cast<SchoolYear>().ToList();

            foreach (SchoolYear year in schoolYearList)
                if (year.isCurrentYear)
                    return year.id;
            return 0;
        }

        /// <summary>
        /// Maps each student number to "lastName, firstName" of a counselor. It makes one paged
        /// request per counselor for that counselor's students. A student listed under several
        /// counselors keeps the first one met.
        /// </summary>
        private Dictionary<string, string> returnCounselors() {
            Dictionary<string, string> returnCounselorStudents = new Dictionary<string, string>();
            var allCounselors = requestAll(url + "/v1/counselors", 500000);
            List<Counselor> allCounselorsList = allCounselors.Cast<Counselor>().ToList();

            foreach (Counselor counselor in allCounselorsList) {
                var theseStudents = requestAll(url + "/v1/counselors/" + counselor.id + "/students", 500000);
                List<Student> students = theseStudents.Cast<Student>().ToList();

                foreach (Student student in students) {
                    if (!returnCounselorStudents.ContainsKey(student.idNumber)) {
                        returnCounselorStudents[student.idNumber] = counselor.lastName + ", " + counselor.firstName;
                    }
                }
            }
            return returnCounselorStudents;
        }

        /// <summary>
        /// Builds the same kind of map for advisors. The map is assigned without a ContainsKey
        /// check, so a student listed under several advisors ends up with the last one met.
        /// </summary>
        private Dictionary<string, string> returnAdvisors() {
            Dictionary<string, string> returnAdvisorStudents = new Dictionary<string, string>();
            var allAdvisors = requestAll(url + "/v1/advisors", 500000);
            List<Advisor> allAdvisorsList = allAdvisors.Cast<Advisor>().ToList();

            foreach (Advisor advisor in allAdvisorsList) {
                var theseStudents = requestAll(url + "/v1/advisors/" + advisor.id + "/students", 500000);
                List<Student> students = theseStudents.Cast<Student>().ToList();

                foreach (Student student in students) {
                    returnAdvisorStudents[student.idNumber] = advisor.lastName + ", " + advisor.firstName;
                }
            }
            return returnAdvisorStudents;
        }

        /// <summary>
        /// Returns, for each section that meets in at least one matching semester, the earliest
        /// semester start and the latest semester end across all of its meeting times. Sections
        /// whose meetingTimes is null, or whose semester numbers match no semester of the same
        /// school and school year, get no entry. The Schedule export then falls back to enrollment
        /// dates for them.
        /// </summary>
        private Dictionary<int, Tuple<DateTime, DateTime>> getSectionDates(List<Section> sections) {
            //builds a hash of section ids with the earliest start date and latest end date of the semesters they meet in
            Dictionary<int, Tuple<DateTime, DateTime>> sectionDates = new Dictionary<int, Tuple<DateTime, DateTime>>();
            var allSemesters = requestAll(url + "/v1/semesters", 500000);
            List<Semester> semesterList = allSemesters.Cast<Semester>().ToList();

            foreach (Section section in sections) {
                DateTime? startDate = null;
                DateTime? endDate = null;
                List<MeetingTime> meetingTimes = section.meetingTimes;
                if (meetingTimes == null)
                    continue;

                foreach (MeetingTime time in meetingTimes) {
                    // semesterNumbers is a comma-separated list such as "1,2". Each entry is
                    // compared as text with the semester number's ToString.
                    string[] semesterNumbers = time.semesterNumbers.Split(',');
                    foreach (string semesterNumber in semesterNumbers) {
                        Semester matchingSemester = null;
                        foreach (Semester sem in semesterList) {
                            // A semester matches only when school year, number and school all
                            // agree. When several semesters match, the loop keeps overwriting, so
                            // the last one in the list is used.
                            if (sem.schoolYearId == section.schoolYearId && semesterNumber == sem.number.ToString() && sem.schoolId == section.schoolId)
                                matchingSemester = sem;
                        }
                        if (matchingSemester == null)
                            continue;

                        DateTime parsedDate;
                        DateTime.TryParse(matchingSemester.startDate, out parsedDate);
                        // Worked example: a section meeting in semesters 1 and 2, where semester 1
                        // runs from S1 to E1 and semester 2 from S2 to E2, with S1 before S2 and
                        // E2 after E1, ends with startDate S1 and endDate E2.
                        if (!startDate.HasValue || parsedDate < startDate)
                            startDate = parsedDate;

                        DateTime.TryParse(matchingSemester.endDate, out parsedDate);
                        // endDate is always set in the same pass as startDate, so once startDate
                        // has a value endDate has one too. That is why only startDate is checked
                        // before both are stored.
                        if (!endDate.HasValue || parsedDate > endDate)
                            endDate = parsedDate;
                    }
                }
                // A section with meeting times but no matching semester gets no entry either, so
                // its enrollment dates are used.
                if (startDate.HasValue)
                    sectionDates[section.id] = new Tuple<DateTime, DateTime>(Convert.ToDateTime(startDate), Convert.ToDateTime(endDate));
            }
            return sectionDates;
        }

        //JSON ESchoolData query method
        public override string executeQueryAndCreateFile(string name, string value, string outputFileName) {
            //no token? just return.
            if(token == "No token recieved") 
                return "Error: Didn't recieve token. Check client Id, client secret, and URL";

            // output holds the return value of createFile for the chosen export and is what this
            // method returns. It stays empty for a name that matches no case.
            string output = "";
            // Passed unchanged to every createFile call below.
            bool truncateFile = false;
            
            // value is the endpoint path appended to url, such as "/v1/schools". Most cases fetch
            // their main list from APIUrl and reach their other endpoints through url directly, so
            // those other paths are fixed in code.
            string APIUrl = url + value;
            // Runs for every export, even those that never read the result, so each call begins
            // with this request. The Section and Term exports filter by the result.
            int currentSchoolYearID = getCurrentSchoolYearID();

            List<object> longList = new List<object>();
            // The timer starts after the token check and the school year request, so the logged
            // time covers only the work of the chosen case.
            Stopwatch timeTest = new Stopwatch();
            timeTest.Start();
            switch (name) {
                //SKYLINE API DOCUMENTATION: https://support.skywardiq.com/hc/en-us/articles/360008655514-Skyline-eSchoolData-V1-API-Methodology
                case "Organization":
                    // Schools are requested 500 per page, a far smaller page than most other lists
                    // use.
                    var schoolList = requestAll(APIUrl, 500);
                    List<School> allSchools = schoolList.Cast<School>().ToList();
                    List<FlexObject.FlexOrganization> organizations = new List<FlexObject.FlexOrganization>();

                    // Each school becomes one FlexOrganization. The address, city and state are
                    // read through school.address, so every school needs an address object with a
                    // city and a state.
                    foreach (School school in allSchools) {
                        FlexObject.FlexOrganization newOrg = new FlexObject.FlexOrganization();
                        newOrg.organizationid = school.id.ToString();
                        newOrg.name = school.name;
                        newOrg.phoneNumber = school.phoneNumber;
                        newOrg.address1 = school.address.addressLine1;
                        
                        // address2 is set only when poBox is present, and then reads "P.O. Box "
                        // followed by the box value; otherwise it keeps its default.
                        if (school.address.poBox != null)
                            newOrg.address2 = "P.O. Box " + school.address.poBox.ToString();
                        newOrg.city = school.address.city.name;
                        newOrg.state = school.address.state.name;
                        newOrg.zip = school.address.zip;
                        newOrg.setOrganizationType(school.name);
                            
                        organizations.Add(newOrg);
                    }

                    //This calls a method in FlexObjects.cs. This method takes the list of FlexOrganization objects and returns 
                    //a list of properties with the value in a list
                    //the parameters passed here are truncate file? (T/F)
                    longList = FlexObject.getFlexFile(organizations);
                    output = createFile(outputFileName, longList, truncateFile);
                    break;

                case "Student":
                    // The student list comes from APIUrl. Counselors, advisors and student user
                    // accounts are gathered into maps keyed by student number first, so each
                    // student in the loop below is filled in by lookups, except for language.
                    var students = requestAll(APIUrl, 500000);
                    List<Student> allStudents = students.Cast<Student>().ToList();
                    List<FlexObject.FlexStudent> flexStudents = new List<FlexObject.FlexStudent>();
                    //returns all counselors students and student's counselor
                    Dictionary<string, string> counselorStudents = returnCounselors();
                    //returns all advisors students and student's advisor
                    Dictionary<string, string> advisorStudents = returnAdvisors();
                    // Student user accounts supply webLoginID. They are matched to students
                    // through studentNumber, which holds the same value as Student.idNumber.
                    var allStudentUsers = requestAll(url + "/v1/studentusers", 500000);
                    //subsequent API call to get username for individual student
                    List<StudentUsers> allStudentUserList = allStudentUsers.Cast<StudentUsers>().ToList();
                    Dictionary<string, StudentUsers> allStudentHash = new Dictionary<string, StudentUsers>();

                    //creates a hash of student IDs and each students webloginID
                    foreach(StudentUsers su in allStudentUserList) {
                        // A later account with the same studentNumber replaces an earlier one.
                        allStudentHash[su.studentNumber] = su;
                    }
                    foreach (Student student in allStudents) {
                        string language = "";
                        //API call to get language if not included in Students property
                        try {
                            // This is a blocking, paged request for each student's household, made
                            // one student at a time. Any exception inside the try leaves the
                            // language empty, including the WebException that requestAll throws on
                            // an unreadable page and a household member without a language object.
                            var recallStudents = requestAll(url + "/v1/household/" + student.householdId.ToString() + "/students", 500000);
                            List<Student> allRecallStudents = recallStudents.Cast<Student>().ToList();

                            // Only the household member with the same internal id supplies the
                            // language. If several entries share that id, the last one wins.
                            foreach (Student innerStudent in allRecallStudents) {
                                if (innerStudent.id == student.id) {
                                    language = innerStudent.language.name;
                                }
                            }
                        }
                        catch {
                            language = "";
                        }

                        // The ContainsKey guards below matter: TryGetValue on a missing key would
                        // set studentCounselor or studentAdvisor to null, while the guard leaves
                        // them as empty strings for the extras.
                        string studentCounselor = "";
                        //tries to get the students counselor/advisor
                        if (counselorStudents.ContainsKey(student.idNumber)) {
                            counselorStudents.TryGetValue(student.idNumber, out studentCounselor);
                        }
                        string studentAdvisor = "";
                        if (advisorStudents.ContainsKey(student.idNumber)) {
                            advisorStudents.TryGetValue(student.idNumber, out studentAdvisor);
                        }
                        //creates a new student object for Flex
                        FlexObject.FlexStudent newStudent = new FlexObject.FlexStudent();
                        StudentUsers newStudentUsers;
                        // newStudentUsers is null when the student has no account. The try around
                        // webLoginID below then catches the NullReferenceException and writes an
                        // empty login.
                        allStudentHash.TryGetValue(student.idNumber, out newStudentUsers);
                        newStudent.organizationid = student.schoolId.ToString();
                        newStudent.firstName = student.firstName;
                        newStudent.lastName = student.lastName;
                        newStudent.middleName = student.middleName;
                        DateTime birth = new DateTime();
                        // A birth date that does not parse stays DateTime.MinValue. A parsed date
                        // carries no zone, so ToUniversalTime treats it as the server's local time
                        // and shifts it by the local offset.
                        DateTime.TryParse(student.dateOfBirth, out birth);
                        newStudent.birthDate = birth.ToUniversalTime();
                        newStudent.gradeLevel = student.grade;
                        newStudent.preferredLanguage1ID = language;
                        // The home list holds exactly the one email from the student record, even
                        // when that email is null.
                        newStudent.emailAddresses["home"] = new List<string>();
                        newStudent.emailAddresses["home"].Add(student.email);

                        // Only the exact strings Female and Male set gender. Any other value
                        // leaves the FlexStudent's default gender.
                        if (student.gender == "Female")
                            newStudent.gender = FlexObject.Genders.F;
                        else if (student.gender == "Male")
                            newStudent.gender = FlexObject.Genders.M;
                            
                        newStudent.studentid = student.idNumber;
                        newStudent.studentinternalID = student.id.ToString();
                        // Each extras key is added once per student; Dictionary.Add would throw if
                        // the key were already present.
                        newStudent.extras.Add("isPreRegistered", student.isPreRegistered.ToString());
                        newStudent.extras.Add("cohortYear", student.cohortYear);

                        // A student without a homeroom object gets the text None, while
                        // homeroomTeacher and homeroomClass are copied as they are, null included.
                        if (student.homeroom != null) {
                            newStudent.extras.Add("homeroom", student.homeroom.description);
                        }
                        else {
                            newStudent.extras.Add("homeroom", "None");
                        }

                        newStudent.extras.Add("homeroomTeacher", student.homeroomTeacher);
                        newStudent.extras.Add("homeroomClass", student.homeroomClass);
                        newStudent.extras.Add("Counselor", studentCounselor);
                        newStudent.extras.Add("Advisor", studentAdvisor);
                       //try to log them in using their solid source id (student number from SIS) and
                       //also supply the email that is used as their username for eSchool
                        try {
                            // userId is read from a possibly null account object; the catch turns
                            // that case into an empty login.
                            newStudent.webLoginID = newStudentUsers.userId;
                        }
                        catch {
                            newStudent.webLoginID = "";
                        }
                        flexStudents.Add(newStudent);
                    }
                    //convert to format DL understands
                    longList = FlexObject.getFlexFile(flexStudents);
                    //create output file
                    output = createFile(outputFileName, longList, truncateFile);
                   
                    break;
                case "Parent":
                    //call to get student's parents. Every parent instance stems from a student/parent relationship.
                    //A parent with multiple students will have multiple entries in the eSchool database within the studentscontacts table
                    var parentStudents = requestAll(url + "/v1/students", 500000);
                    List<Student> parentAllStudents = parentStudents.Cast<Student>().ToList();
                    log.writeLog("Requesting Parents for " + parentAllStudents.Count().ToString() + " Students", false);
                    //REASON FOR HASHSET: In the situation where a parent comes up multiple times from one student object
                    //in eschool this is caused because these parents are contact1(s) and contact2(s) (that's why there are two objects in the studentObject)
                    //and they typically are the same parent to the same students. We must keep both property numbers in contact(s) fields to the parent id.
                    HashSet<FlexObject.FlexParent> flexParents = new HashSet<FlexObject.FlexParent>();
                    // Addresses are keyed by address id. A contact's mailingAddressId is looked up
                    // in this map below.
                    Dictionary<int, Address> addresses = new Dictionary<int, Address>();

                    log.writeLog("Requesting Parent UserNames", false);
                    // Contact user accounts supply the parent's webLoginID and are keyed by
                    // contactId, which joins to StudentContact.contactId.
                    var contactUserResults = requestAll(url + "/v1/contactusers", 500000);
                    List<ContactUsers> allContactUsers = contactUserResults.Cast<ContactUsers>().ToList();
                    Dictionary<int, ContactUsers> contactUsersHash = new Dictionary<int, ContactUsers>();

                    // When two accounts share a contactId, the first one read is kept.
                    foreach (ContactUsers contactUser in allContactUsers) {
                        if (!contactUsersHash.ContainsKey(contactUser.contactId)) {
                            contactUsersHash[contactUser.contactId] = contactUser;
                        }
                    }

                    log.writeLog("Requesting Parent HouseHolds", false);
                    // Households supply the parent's preferred language and the translationneeded
                    // extra. They are keyed by household id, and a later duplicate replaces the
                    // earlier one.
                    var householdResult = requestAll(url + "/v1/household", 500000);
                    List<HouseholdList> allHouseholds = householdResult.Cast<HouseholdList>().ToList();
                    Dictionary<int, HouseholdList> householdDictionary = new Dictionary<int, HouseholdList>();

                    foreach (HouseholdList hhl in allHouseholds) {
                        householdDictionary[hhl.id] = hhl;
                    }

                    // The full address list is fetched in one paged request rather than one
                    // address per contact.
                    var addressResult = requestAll(url + "/v1/addresses", 500000);
                    List<Address> addressList = addressResult.Cast<Address>().ToList();

                    log.writeLog("Requesting Parent Addresses", false);
                    foreach (Address add in addressList) {
                        addresses[add.id] = add;
                    }
                    log.writeLog("Requesting Parent Records", false);

                    List<StudentContact> allStudentContact = new List<StudentContact>();
                    // contactCount counts every contact processed across all students, deceased
                    // ones included, and the progress line is written each time it reaches a
                    // multiple of 500.
                    int contactCount = 0;
                    // One sender with its own copy of the token handles the contacts request of
                    // every student.
                    ThreadedSender sender = new ThreadedSender(token);
                    Dictionary<int, Student> studentDictionary = new Dictionary<int, Student>();

                    //requests parents of every student
                    foreach (Student student in parentAllStudents) {
                        // Keyed by internal id, so that each contact's studentId finds its
                        // student. The first student read with a given id is kept.
                        if (!studentDictionary.ContainsKey(student.id)) {
                            studentDictionary[student.id] = student;
                        }
                       
                        // One contacts URL per student, for example url +
                        // "/v1/students/57/contacts". All of them are sent together by sendQueue
                        // below, and only the first page of each is read.
                        string studentparent = $"{url}/v1/students/{student.id.ToString()}/contacts";
                        sender.urlsToSend.Enqueue(studentparent);
                    }

                    //sends all requests asynchronously. you get back a list of urls in the result and their json string results.
                    List<Tuple<string, string>> allstudentparentsresults = sender.sendQueue();

                    //makes the object once the API responses come back. The urls are attached to the result so that we can get the parent's student's eSchoolIDs when needed.
                    foreach (Tuple<string, string> studentParentResult in allstudentparentsresults) {
                        // Each response holds the contacts of one student. A request that failed
                        // has no entry in the list, so that student's parents are left out.
                        RootObject contactsResult = deserializeJson<RootObject>(studentParentResult.Item2);

                        // A response without a contact list gives this student no contacts.
                        allStudentContact = new List<StudentContact>();
                        if (contactsResult.studentContacts != null) {
                            allStudentContact = contactsResult.studentContacts;
                        }
                        foreach (StudentContact studentContact in allStudentContact) {
                            Student student = new Student();
                            if (studentDictionary.ContainsKey(studentContact.studentId)) {
                                studentDictionary.TryGetValue(studentContact.studentId, out student);
                            }
                            Address thisAddress = null;
                            ContactUsers contactUser = null;
                            HouseholdList household = null;
                            //try to populate the hashtabled to reduce size of request
                            householdDictionary.TryGetValue(studentContact.contact.householdId, out household);
                            addresses.TryGetValue(studentContact.contact.mailingAddressId, out thisAddress);
                            contactUsersHash.TryGetValue(studentContact.contactId, out contactUser);
                            FlexObject.FlexParent newParent = new FlexObject.FlexParent();

                            // parentid is the id of the student-contact link, not of the contact,
                            // so one person linked to two students gets two different parentids.
                            // studentinternalID records which student the row belongs to.
                            newParent.parentid = studentContact.id.ToString();
                            newParent.organizationid = student.schoolId.ToString();
                            newParent.studentid = student.idNumber;
                            newParent.studentinternalID = studentContact.studentId.ToString();
                            
                            if (contactUser != null) {
                                newParent.webLoginID = contactUser.userId;
                            }

                            newParent.firstName = studentContact.contact.firstName;
                            newParent.lastName = studentContact.contact.lastName;
                           
                            if (studentContact.contact.gender == "Female")
                                newParent.gender = FlexObject.Genders.F;
                            else if (studentContact.contact.gender == "Male")
                                newParent.gender = FlexObject.Genders.M;

                            //Various address and phone fields
                            if (thisAddress != null) {
                                // Worked cases: poBox 12 with an empty addressLine1 gives address1
                                // "P.O. Box 12" and no address2. poBox 12 with a street line gives
                                // that line as address1 and "P.O. Box 12" as address2. No poBox
                                // gives addressLine1 alone.
                                if (thisAddress.poBox != null && thisAddress.poBox.ToString() != "" && (thisAddress.addressLine1 == null || thisAddress.addressLine1.ToString() == ""))
                                    newParent.address1 = "P.O. Box " + thisAddress.poBox.ToString();
                                else
                                    newParent.address1 = thisAddress.addressLine1;

                                if (thisAddress.poBox != null && thisAddress.poBox.ToString() != "" && thisAddress.addressLine1 != null && thisAddress.addressLine1.ToString() != "")
                                    newParent.address2 = "P.O. Box " + thisAddress.poBox.ToString();

                                if (thisAddress.city != null)
                                    newParent.city = thisAddress.city.name;

                                newParent.state = thisAddress.state.name;
                                newParent.zip = thisAddress.zip;
                            }
                            // Language and the translation flag come from the contact's household,
                            // looked up by householdId. A contact whose household is not in the
                            // map gets neither.
                            if (household != null) {
                                newParent.preferredLanguage1ID = household.language.name;
                                newParent.extras.Add("translationneeded", household.translationNeeded.ToString());
                            }
                            // The seven phone lists exist only when the contact has a phones list.
                            // A contact without one gets no phone entries at all, not empty lists.
                            if (studentContact.contact.phones != null) {
                                newParent.phoneNumbers["home"] = new List<string>();
                                newParent.phoneNumbers["mobile"] = new List<string>();
                                newParent.phoneNumbers["work"] = new List<string>();
                                newParent.phoneNumbers["other"] = new List<string>();
                                newParent.phoneNumbers["sms"] = new List<string>();
                                newParent.phoneNumbers["primary"] = new List<string>();
                                newParent.phoneNumbers["attendance"] = new List<string>();

                                foreach (Phone phone in studentContact.contact.phones) {
                                    // A phone with priority 1 goes to primary before its type is
                                    // examined, so the fax and pager skip below does not keep it
                                    // out of primary.
                                    if (phone.priority == 1 && newParent.phoneNumbers["primary"].Count() <= 2)
                                        newParent.phoneNumbers["primary"].Add(phone.phone.number);
                                    if (phone.phone.phoneType != null) {
                                        // Type names are lowercased and matched by substring, so
                                        // one phone can land in several lists. A type named Cell
                                        // goes to both mobile and sms, and a type whose name
                                        // contains both home and cell would also go to home.
                                        string phoneTypeName = phone.phone.phoneType.name.ToLower();

                                        if (phoneTypeName.Contains("fax") || phoneTypeName.Contains("pager"))
                                            continue;
                                        // Each capped list takes a number only while it holds two
                                        // or fewer, so it ends with at most three numbers. The
                                        // other list has no cap.
                                        if (phoneTypeName.Contains("cell") && newParent.phoneNumbers["mobile"].Count() <= 2) {
                                            newParent.phoneNumbers["mobile"].Add(phone.phone.number);
                                            newParent.phoneNumbers["sms"].Add(phone.phone.number);
                                        }
                                        if (phoneTypeName.Contains("work") && newParent.phoneNumbers["work"].Count() <= 2)
                                            newParent.phoneNumbers["work"].Add(phone.phone.number);
                                        if (phoneTypeName.Contains("att") && newParent.phoneNumbers["attendance"].Count() <= 2)
                                            newParent.phoneNumbers["attendance"].Add(phone.phone.number);
                                        if (phoneTypeName.Contains("home") && newParent.phoneNumbers["home"].Count() <= 2)
                                            newParent.phoneNumbers["home"].Add(phone.phone.number);
                                        if (phoneTypeName.Contains("unknown"))
                                            newParent.phoneNumbers["other"].Add(phone.phone.number);
                                    }
                                    else
                                        newParent.phoneNumbers["other"].Add(phone.phone.number);
                                }
                            }
                            // The primary email list is always created, so a contact without
                            // emails gets an empty list.
                            newParent.emailAddresses["primary"] = new List<string>();
                            if (studentContact.contact.emails != null) {
                                foreach (var email in studentContact.contact.emails) {
                                    newParent.emailAddresses["primary"].Add(email.email);
                                }
                            }

                            // These extras come from the contact itself, so two links of the same
                            // person carry the same values. The link-specific values are added
                            // next.
                            newParent.extras.Add("isHouseholdHead", studentContact.contact.isHouseholdHead.ToString());
                            newParent.extras.Add("contactType", studentContact.contact.contactType.ToString());
                            newParent.extras.Add("residesInHousehold", studentContact.contact.residesInHousehold.ToString());
                            newParent.extras.Add("isPreRegistered", student.isPreRegistered.ToString());

                            //these may be required in the DL schema later
                            if (studentContact != null) {
                                newParent.extras.Add("isCustodial", studentContact.isCustodial.ToString());
                                newParent.extras.Add("isCorrespondence", studentContact.isCorrespondence.ToString());
                                newParent.extras.Add("priority", studentContact.priority.ToString());
                            }
                            // contactType 2 selects roleid "#", and every other contact type gets
                            // "11".
                            if (studentContact.contact.contactType == 2)
                                newParent.roleid = "#";
                            else
                                newParent.roleid = "11";

                            // A deceased contact is built but not added to the set. It still
                            // counts toward contactCount below.
                            if (!studentContact.contact.isDeceased) {
                                flexParents.Add(newParent);
                            }
                            contactCount++;
                            // Example: the 500th, 1000th and 1500th contacts processed each write
                            // one progress line.
                            if (contactCount % 500 == 0) {
                                log.writeLog("Finished processing parent records for " + contactCount.ToString() + " Students", false);
                            }
                        }
                    }
                    //Final convert to format DL understands then create output file
                    longList = FlexObject.getFlexFile(flexParents.ToList());
                    output = createFile(outputFileName, longList, truncateFile);
                    break;

                case "Staff":
                    // Two sources feed the one staff list. First come the teacher records from
                    // APIUrl, then the /v1/Staff records, and a single createFile writes both at
                    // the end.
                    var staffTemps = requestAll(APIUrl, 500000);
                    //This call gets teachers, hashes userIDs to person ID, hashes each teacher's address by the mailingAddressId field, loops through the teachers
                    //removing any that are inactive. A new flexstaff object is created for each staff so that DL can understand with
                    //the addition of a few variables. The obj is added to a list.
                    List<Teacher> allTeachersBulk = staffTemps.Cast<Teacher>().ToList();
                    // The count logged is of all teacher records returned, inactive ones included.
                    log.writeLog("Found " + allTeachersBulk.Count().ToString() + " Teachers", false);
                    var allStaffUserResults = requestAll(url + "/v1/staffUsers", 500000);
                    List<StaffUsers> allStaffUsers = allStaffUserResults.Cast<StaffUsers>().ToList();
                    var adresultsTemps = requestAll(url + "/v1/addresses", 500000);
                    List<Address> alladdresses = adresultsTemps.Cast<Address>().ToList();
                    // Teacher logins are keyed by personId, and a later staff user with the same
                    // personId replaces the earlier one.
                    Dictionary<int, string> staffUserHash = new Dictionary<int, string>();
                    Dictionary<int, Address> addressHash = new Dictionary<int, Address>();

                    foreach (StaffUsers staffUser in allStaffUsers) {
                        staffUserHash[staffUser.personId] = staffUser.userId;
                    }
                    foreach (Address ad in alladdresses) {
                        addressHash[ad.id] = ad;
                    }

                    List<FlexObject.FlexStaff> allStaffBulk = new List<FlexObject.FlexStaff>();

                    foreach (Teacher staff in allTeachersBulk) {
                        // Inactive teachers are skipped before any lookup.
                        if (!staff.active)
                            continue;
                        //get staff's address and webloginID from the hash created above
                        Address thisaddress = null;
                        string thisUserId = null;
                        //this is built above as a hash
                        addressHash.TryGetValue(staff.mailingAddressId, out thisaddress);
                        staffUserHash.TryGetValue(staff.personId, out thisUserId);
                        FlexObject.FlexStaff newStaff = new FlexObject.FlexStaff();
                        // teacherid is the teacher record id with a T prefix, so teacher 15
                        // becomes "T15". The person id goes to teacherinternalID.
                        newStaff.teacherid = "T" + staff.id.ToString();
                        newStaff.organizationid = staff.schoolId.ToString();
                        newStaff.teacherinternalID = staff.personId.ToString();
                        newStaff.firstName = staff.firstName;
                        newStaff.middleName = staff.middleName;
                        newStaff.lastName = staff.lastName;
                        newStaff.roleid = "8";
                        newStaff.webLoginID = thisUserId;
                        newStaff.extras["stateID"] = staff.stateId;
                        newStaff.extras["localID"] = staff.primaryStaff.localId.ToString();

                        if (staff.gender == "Female")
                            newStaff.gender = FlexObject.Genders.F;
                        else if (staff.gender == "Male")
                            newStaff.gender = FlexObject.Genders.M;
                          
                        
                        // The teacher's emailAddresses field is one string. It is used both as the
                        // directory email and as the single primary email below.
                        newStaff.directoryEmailAddress = staff.emailAddresses;

                        List<string> staffworkphones = new List<string>();
                        List<string> staffhomephones = new List<string>();
                        List<string> staffmobilephones = new List<string>();
                        //loops through and puts all phones to their type OR name in the Flex staff object
                        foreach (Phone2 phone in staff.phones) {
                            // Phones are sorted by type code: W goes to work, HP to home, CP to
                            // mobile. Any other code is dropped.
                            if (phone.phoneType.code == "W") {
                                staffworkphones.Add(phone.number);
                            }
                            else if (phone.phoneType.code == "HP") {
                                staffhomephones.Add(phone.number);
                            }
                            else if (phone.phoneType.code == "CP") {
                                staffmobilephones.Add(phone.number);
                            }
                        }
                        newStaff.phoneNumbers["work"] = staffworkphones;
                        newStaff.phoneNumbers["mobile"] = staffmobilephones;
                        newStaff.phoneNumbers["home"] = staffhomephones;

                        newStaff.emailAddresses["primary"] = new List<string> { staff.emailAddresses };
                        
                        if (thisaddress != null) {
                            newStaff.address1 = thisaddress.addressLine1;

                            if (thisaddress.poBox != null)
                                newStaff.address2 = "P.O. Box " + thisaddress.poBox.ToString();
                            if (thisaddress.city != null)
                                newStaff.city = thisaddress.city.name;
                            
                                newStaff.state = thisaddress.state.name;
                            
                            
                            
                                newStaff.zip = thisaddress.zip;
                        }
                        allStaffBulk.Add(newStaff);
                    }
                    //gets the Staff. this is a newer API method added levaraging StaffContainerID
                    var staffResults = requestAll(url + "/v1/Staff", 2000);
                    //loops through staff records, parses them into new Flexstaff objs, then adds to a list given as an arg with the teachers
                    List<Staff> allActualStaff = staffResults.Cast<Staff>().ToList();
                    // The count logged is of all staff records returned, inactive ones included.
                    log.writeLog("Found " + allActualStaff.Count().ToString() + " Staff", false);
                    // Staff users and addresses are requested again here and built into separate
                    // maps for this second source.
                    var staffUsersResult = requestAll(url + "/v1/staffUsers", 500000);
                    List<StaffUsers> updatedStaffUsers = staffUsersResult.Cast<StaffUsers>().ToList();
                    var staffAddressResult = requestAll(url + "/v1/addresses", 500000);
                    List<Address> staffAddressList = staffAddressResult.Cast<Address>().ToList();                    
                    // staffUserMapping maps a person id to the login written as webLoginID. For
                    // each person the last staff user read decides the value.
                    Dictionary<int, string> staffUserMapping = new Dictionary<int, string>();
                    Dictionary<int, Address> addressMapping = new Dictionary<int, Address>();

                    foreach (StaffUsers staffUser in updatedStaffUsers) {
                        //Corrected to check if 'integrationId' value is not empty, otherwise we would be sending the personId in later export
                        if (!string.IsNullOrEmpty(staffUser.integrationId)) {
                            staffUserMapping[staffUser.personId] = staffUser.integrationId;
                        } else {
                            staffUserMapping[staffUser.personId] = staffUser.userId;
                        }
                    }
                    foreach (Address add in staffAddressList) {
                        addressMapping[add.id] = add;
                    }

                    // Each active staff record is processed once for each of its staff types.
                    foreach (Staff staff in allActualStaff) {
                        if (!staff.isActive)
                            continue;
                        FlexObject.FlexStaff newStaff;

                        foreach (StaffStaffType staffType in staff.staffStaffTypes) {
                            newStaff = new FlexObject.FlexStaff();
                            //deciphering the role here, this is the API different method
                            if (staffType.staffType.name == "Teacher Assistant" || staffType.staffType.name == "Teachers Aide")
                                newStaff.roleid = "8";
                            else {
                                if (staffType.staffType.name.ToLower().Contains("teacher")) {
                                    newStaff.roleid = "8";
                                    break;
                                }
                                else if (staffType.staffType.name.ToLower().Contains("principal"))
                                    newStaff.roleid = "6";
                                else if (staffType.staffType.name.ToLower().Contains("school admin"))
                                    newStaff.roleid = "4";
                                else if (staffType.staffType.name.ToLower().Contains("administrator") || staffType.staffType.name.ToLower().Contains("district admin"))
                                    newStaff.roleid = "3";
                                else
                                    newStaff.roleid = "10";
                            }
                            //building the staff object with IDs and encoded in personID fields
                            Address address = null;
                            string userWebLoginID = null;
                            // The address is looked up by the id of the person's mailing address, as the map is keyed.
                            addressMapping.TryGetValue((staff.people.mailingAddress as Newtonsoft.Json.Linq.JObject)?.Value<int?>("id") ?? 0, out address);
                            staffUserMapping.TryGetValue(staff.peopleId, out userWebLoginID);

                            newStaff.organizationid = staff.schoolId.ToString();

                            // teacherid prefers stateId. A record without one falls back to its
                            // people id, which is also written as teacherinternalID.
                            if (staff.stateId != null) {
                                newStaff.teacherid = staff.stateId.ToString();
                            }
                            else {
                                newStaff.teacherid = staff.peopleId.ToString();
                            }
                            // The internal id is the people id, the same key used for the login
                            // lookup above.
                            newStaff.teacherinternalID = staff.peopleId.ToString();
                            newStaff.extras["stateID"] = staff.stateId;
                            // extras is replaced here by a copy, so the stateID set on the previous
                            // line is kept.
                            newStaff.extras = new Dictionary<string, string>(newStaff.extras);
                            newStaff.extras.Add("localID", staff.localId.ToString());
                            
                            //FLex Staff object init'd here with values from staff object
                            newStaff.firstName = staff.people.firstName;
                            newStaff.middleName = staff.people.middleName;
                            newStaff.lastName = staff.people.lastName;
                            
                           

                            // Phones are sorted by type code as for teachers. The last work phone
                            // seen also becomes directoryPhoneNumber.
                            List<PeoplePhone> peoplePhones = staff.people.peoplePhone;
                            List<string> staffhomephones = new List<string>();
                            List<string> staffworkphones = new List<string>();
                            List<string> staffmobilephones = new List<string>();

                            //loops through and puts all phones to their type OR name in the Flex staff object
                            foreach (PeoplePhone phone in peoplePhones) {
                                if (phone.phone.phoneType.code == "W") {
                                    staffworkphones.Add(phone.phone.number);
                                    newStaff.directoryPhoneNumber = phone.phone.number;
                                }
                                else if (phone.phone.phoneType.code == "HP") {
                                    staffhomephones.Add(phone.phone.number);
                                }
                                else if (phone.phone.phoneType.code == "CP") {
                                    staffmobilephones.Add(phone.phone.number);
                                }
                            }
                            newStaff.phoneNumbers["home"] = staffhomephones;
                            newStaff.phoneNumbers["work"] = staffworkphones;
                            newStaff.phoneNumbers["mobile"] = staffmobilephones;
                            //webloginID a unique login string assigned by Skyward or LEA
                            newStaff.webLoginID = userWebLoginID;
                            try {
                                if (staff.people.gender.codeDesc == "Male") {
                                    newStaff.gender = FlexObject.Genders.M;
                                }
                                else if (staff.people.gender.codeDesc == "Female") {
                                    newStaff.gender = FlexObject.Genders.F;
                                }
                            }
                            catch {
                                newStaff.gender = FlexObject.Genders.F;
                            }

                            // When several emails have type WORK, the last one becomes the
                            // directory email.
                            foreach (PeopleEmail email in staff.people.peopleEmail) {
                                //logic to determine which email directory email for future email export ops
                                if (email.emailType.codeDesc == "WORK") {
                                    newStaff.directoryEmailAddress = email.email;
                                }
                            }
                            // staff.emails is a single string wrapped in a one-item list. When it
                            // is null, the primary list is not set here.
                            if (staff.emails != null) {
                                List<string> emails = new List<string> { staff.emails };
                                newStaff.emailAddresses["primary"] = emails;
                            }
                            // The address block runs only when the mailing address id was found in
                            // addressMapping. city is checked for null, state is read directly.
                            if (address != null) {
                                newStaff.address1 = address.addressLine1;

                                if (address.poBox != null)
                                    newStaff.address2 = "P.O. Box " + address.poBox.ToString();
                                if (address.city != null)
                                    newStaff.city = address.city.name;
                               
                                    newStaff.state = address.state.name;
                                
                               
                                
                                    newStaff.zip = address.zip;

                            }
                            allStaffBulk.Add(newStaff);
                        }
                    }

                  
                    //call a bulk flex obj from all of the staff objs initialized here
                    longList = FlexObject.getFlexFile(allStaffBulk);

                    //write to file
                    output = createFile(outputFileName, longList, truncateFile);
                    break;
                case "Section":
                    var sectionResults = requestAll(APIUrl, 500000);
                    //convert to section obj from API Schema
                    List<Section> allSections = sectionResults.Cast<Section>().ToList();
                    List<FlexObject.FlexSection> flexSections = new List<FlexObject.FlexSection>();

                    // Time equivalencies let a meeting time show a named period instead of its
                    // period number.
                    var TimeEquivalencyResults = requestAll(url + "/v1/timeEquivalency", 500000);
                    List<TimeEquivalency> allTimeEquivalencies = TimeEquivalencyResults.Cast<TimeEquivalency>().ToList();
                    Dictionary<string, string> equivDictionary = new Dictionary<string, string>();
                    log.writeLog("Found " + allTimeEquivalencies.Count().ToString() + " time equivalencies", false);
                    foreach (TimeEquivalency te in allTimeEquivalencies) {
                        // decimal.ToInt32 truncates toward zero, so fromPeriod 3.0 gives 3. Period
                        // 3 from 08:00 to 09:00 therefore gives the key "3-3-08:00-09:00".
                        int fromperiod = decimal.ToInt32(te.fromPeriod);
                        int toPeriod = decimal.ToInt32(te.toPeriod);
                        //checkingn if teh period has times, since sometimes they input these timeEquivalencies
                        //as simply just differences in termName as meaning the same-ish thing
                        string thekey =  fromperiod.ToString() + "-" + toPeriod.ToString() + "-" + te.startTime + "-" + te.endTime;
                        // A later equivalency with the same key replaces the earlier one.
                        equivDictionary[thekey] = te.equivalency;
                    }

                    foreach (Section section in allSections) {
                        // The school year filter applies only when a current year was found; with
                        // 0, sections of every year are written.
                        if (currentSchoolYearID != 0)
                            if (section.schoolYearId != currentSchoolYearID)
                                continue;
                        FlexObject.FlexSection sectionObject = new FlexObject.FlexSection();
                        sectionObject.sectionid = section.id.ToString();
                        sectionObject.number = section.sectionNumber.ToString();
                        sectionObject.organizationid = section.schoolId.ToString();
                        sectionObject.courseid = section.courseId.ToString();
                        
                        // A section without meeting times has no row to write.
                        foreach(MeetingTime time in section.meetingTimes ?? new List<MeetingTime>()) {
                            // Each meeting time is its own row, starting from the section's fields.
                            sectionObject = new FlexObject.FlexSection { sectionid = sectionObject.sectionid, number = sectionObject.number, organizationid = sectionObject.organizationid, courseid = sectionObject.courseid, teacherinternalID = sectionObject.teacherinternalID };
                            // The key is built the same way as the equivalency keys, from the
                            // meeting time's integer periods and time strings, so a match needs
                            // identical time text on both sides.
                            string timeEquivKey = time.periodFrom.ToString() + "-" + time.periodTo.ToString() + "-" + time.startTime + "-" + time.endTime;
                            string  equivVal = null;
                            equivDictionary.TryGetValue(timeEquivKey, out equivVal);
                            // The teacher is this meeting time's, or an earlier one's when it has none.
                            if (time.teacher != null) { 
                                // Only a meeting time that names a teacher overwrites
                                // teacherinternalID, which the copy above carried over from the
                                // previous meeting time.
                                sectionObject.teacherinternalID = time.teacher.personId.ToString();
                            }

                            // The room is this meeting time's.
                            sectionObject.room = time.roomNumber;

                            //if there is an equivalency, why is time stated as well?
                            //because in QE you can have NAME = Period 3 but the times be 8 AM to 9 AM 
                            if (equivVal != null) {
                                // Commas are removed from the bell schedule day. Equivalency
                                // "Period 3" with bellScheduleDay "M,W,F" gives "Period 3: MWF";
                                // without an equivalency, periodTo is used and gives "3: MWF".
                                sectionObject.period = equivVal + ": " + time.bellScheduleDay.Replace(",", "");
                            }
                            else {
                                sectionObject.period = time.periodTo.ToString() + ": " + time.bellScheduleDay.Replace(",", "");
                            }
                            // One row is added per meeting time.
                            flexSections.Add(sectionObject);
                        }
                    }

                    longList = FlexObject.getFlexFile(flexSections);
                    output = createFile(outputFileName, longList, truncateFile);
                    break;

                case "Term":
                    
                    // Marking periods come from APIUrl, and semesters are added as terms of their
                    // own below.
                    var markingPeriodResults = requestAll(APIUrl, 500000);
                    //write the marking period objects from the API json wrapper
                    List<MarkingPeriod> allMarkingPeriods = markingPeriodResults.Cast<MarkingPeriod>().ToList();

                    var semesterResults = requestAll(url + "/v1/semesters", 500000);
                    List<Semester> allSemesters = semesterResults.Cast<Semester>().ToList();
                    List<FlexObject.FlexTerm> flexTerms = new List<FlexObject.FlexTerm>();

                    //update the flex terms with the updated marking period (QE termName for school calendar period)
                    foreach (MarkingPeriod mp in allMarkingPeriods) {
                        // Marking periods of other years are skipped only when a current year was
                        // found.
                        if (currentSchoolYearID != 0) {
                            if (mp.schoolYearId != currentSchoolYearID)
                                continue;
                        }
                        FlexObject.FlexTerm newTerm = new FlexObject.FlexTerm();
                        newTerm.name = mp.name;
                        newTerm.termid = mp.id.ToString();
                        DateTime theDate;
                        // theDate is reused for both dates. A date that does not parse yields
                        // DateTime.MinValue, and ToUniversalTime shifts a parsed date by the
                        // server's local offset.
                        DateTime.TryParse(mp.startDate, out theDate);

                        newTerm.startDate = theDate.ToUniversalTime();
                        DateTime.TryParse(mp.endDate, out theDate);

                        newTerm.endDate = theDate.ToUniversalTime();
                        newTerm.organizationid = mp.schoolId.ToString();
                        flexTerms.Add(newTerm);
                    }
                    //this creates terms for semesters (for things like those silly attendance letter inferences)
                    foreach (Semester sem in allSemesters) {
                        if (currentSchoolYearID != 0) {
                            if (sem.schoolYearId != currentSchoolYearID)
                                continue;
                        }
                        FlexObject.FlexTerm newTerm = new FlexObject.FlexTerm();
                        // Semester terms are named from the number, for example "Semester 2".
                        newTerm.name = "Semester " + sem.number.ToString();
                        // The S prefix keeps semester term ids apart from marking period ids:
                        // semester id 4 becomes "S4", while marking period 4 stays "4".
                        newTerm.termid = "S" + sem.id.ToString();
                        newTerm.organizationid = sem.schoolId.ToString();
                        DateTime theDate;
                        DateTime.TryParse(sem.startDate, out theDate);

                        newTerm.startDate = theDate.ToUniversalTime();

                        DateTime.TryParse(sem.endDate, out theDate);

                        newTerm.endDate = theDate.ToUniversalTime();
                        flexTerms.Add(newTerm);
                    }

                    longList = FlexObject.getFlexFile(flexTerms);
                    output = createFile(outputFileName, longList, truncateFile);
                    break;
                case "Schedule":
                    // Maps section id to school id. Enrollments carry no school, so each one takes
                    // its section's school from here.
                    Dictionary<int, int> sectionidtoOrg = new Dictionary<int, int>();
                    //get all sections to get their ID that relates to OrgID (sections hold the orgIDs)
                    //since we are just getting the org ID
                    var AllSectionOnlyTemp = requestAll(url + "/v1/sections", 500000);
                    //adapt to c# from API schema fields
                    List<Section> allSectionOnly = AllSectionOnlyTemp.Cast<Section>().ToList();
                    //pass the list to this method that returns a dict of the dates start and end for the sections
                    Dictionary<int, Tuple<DateTime, DateTime>> sectiondateslist = getSectionDates(allSectionOnly);
                    //bring back the orgIDs of the Sections so we can put the proper org in a student sched obj
                    //(each section is a household/student combo)
                    foreach (Section section in allSectionOnly) {
                        // A later section with the same id replaces the earlier school id.
                        sectionidtoOrg[section.id] = section.schoolId;
                    }

                    //load the student section enrollments (section+stu combo)
                    var StudentScheduleResults = requestAll(APIUrl, 100000);
                    //cast wrapper to c# object
                    List<SectionEnrollment> allStudentSchedules = StudentScheduleResults.Cast<SectionEnrollment>().ToList();
                    //init the return
                    List<FlexObject.FlexSchedule> flexSchedules = new List<FlexObject.FlexSchedule>();

                    //loop through the enrollments, and get each orgid from the dictionary, and parse in both the
                    //student section id then the provided startdates and enddates from Section based on the sections tied
                    //to that combo via section id; establish flex object and add to a list then return the list
                    foreach (SectionEnrollment schedule in allStudentSchedules) {
                        Tuple<DateTime, DateTime> thesedates;
                        // thesedates stays null for a section that is not in the map, and the
                        // enrollment's own dates are used below.
                        sectiondateslist.TryGetValue(schedule.sectionId, out thesedates);
                        FlexObject.FlexSchedule newSchedule = new FlexObject.FlexSchedule();
                        int orgId;
                        // orgId stays 0 for a section that is not in the section list, so
                        // organizationid becomes "0".
                        sectionidtoOrg.TryGetValue(schedule.sectionId, out orgId);
                        newSchedule.organizationid = orgId.ToString();
                        newSchedule.studentinternalID = schedule.studentId.ToString();
                        newSchedule.sectionid = schedule.sectionId.ToString();

                        // Section dates from getSectionDates take precedence. The enrollment's own
                        // dates are used only for sections that getSectionDates left out, which
                        // are the sections with no meeting times or no matching semester.
                        if (thesedates != null) {
                            newSchedule.startDate = thesedates.Item1;
                        }
                        else {
                            DateTime startDate;
                            DateTime.TryParse(schedule.dateEnrolled, out startDate);
                            newSchedule.startDate = startDate.ToUniversalTime();
                        }


                        if (thesedates != null) {
                            newSchedule.endDate = thesedates.Item2;
                        }
                        else {
                            DateTime endDate;
                            DateTime.TryParse(schedule.dateExited, out endDate);
                            newSchedule.endDate = endDate.ToUniversalTime();
                        }

                        // Only enrollments with no exit date are written, so finished or dropped
                        // enrollments are left out of the file.
                        if (schedule.dateExited == null) {
                            flexSchedules.Add(newSchedule);
                        }
                    }

                    longList = FlexObject.getFlexFile(flexSchedules);
                    output = createFile(outputFileName, longList, truncateFile);
                    break;
                case "Course":
                    //this is the course catalog course title, codes, num in catalog, etc
                    var courseTemp = requestAll(APIUrl, 500000);
                    List<Course> allCourses = courseTemp.Cast<Course>().ToList();

                    List<FlexObject.FlexCourse> flexCourses = new List<FlexObject.FlexCourse>();
                    // Each course becomes one FlexCourse, with its name taken from displayName and
                    // its credits from the credit description.
                    foreach (Course course in allCourses) {
                        FlexObject.FlexCourse newFlexCourse = new FlexObject.FlexCourse();
                        //this is PK in the API db
                        newFlexCourse.courseid = course.id.ToString();
                        newFlexCourse.name = course.displayName;
                        newFlexCourse.description = course.description;
                        newFlexCourse.credits = course.credit.description;
                        // organizationid comes from the credit record's schoolId, and each course
                        // needs a credit object.
                        newFlexCourse.organizationid = course.credit.schoolId.ToString();
                        flexCourses.Add(newFlexCourse);
                    }
                    longList = FlexObject.getFlexFile(flexCourses);
                    output = createFile(outputFileName, longList, truncateFile);
                    break;
                case "Assignment":
                    // The same assignment list that AssignmentScores starts from is written
                    // directly.
                    longList = FlexObject.getFlexFile(getAssignments());
                    output = createFile(outputFileName, longList, truncateFile);
                    break;
                case "AssignmentScores":
                    // Each assignment from getAssignments is matched with the marks fetched for
                    // it, and one FlexAssignmentScore is written per mark.
                    List<FlexObject.FlexAssignment> allSectionAssignments = getAssignments();
                    List<FlexObject.FlexAssignmentScore> assignmentScores = new List<FlexObject.FlexAssignmentScore>();
                    // This sender also gets a copy of the token and refreshes only that copy.
                    ThreadedSender markSender = new ThreadedSender(token);
                    Dictionary<int, FlexObject.FlexAssignment> assignmentsById = new Dictionary<int, FlexObject.FlexAssignment>();
                    //loading each individual assignments scores as one per call, this is the only way
                    //but it's fine, they just differ in the ID passed in the URL to target the specific assignmentID
                    foreach (FlexObject.FlexAssignment assignment in allSectionAssignments) {
                        // One URL per assignment, for example url +
                        // "/v1/assignments/77/assignmentMarks?pageSize=50000". assignmentsById
                        // lets each response find its assignment again by the id in its URL.
                        string thisUrl = $"{url}/v1/assignments/{{id}}/assignmentMarks?pageSize=50000".Replace("{id}", assignment.assignmentid);
                        markSender.urlsToSend.Enqueue(thisUrl);
                        // The id text was produced by getAssignments from an int, so
                        // Convert.ToInt32 reads it back. A later assignment with the same id
                        // replaces the earlier entry.
                        assignmentsById[Convert.ToInt32(assignment.assignmentid)] = assignment;
                    }
                    //get the responses back with a target URL now
                    List<Tuple<string, string>> allResponsesMarks = markSender.sendQueue();
                    foreach (Tuple<string, string> markResponse in allResponsesMarks) {
                        // As in getAssignments, index 6 of the split URL is the id: "assignments"
                        // sits at index 5 and the assignment id follows it.
                        string assignmentId = markResponse.Item1.Split('/')[6];
                        var markResult = deserializeJson<RootObject>(markResponse.Item2);
                        List<AssignmentMark> marks = new List<AssignmentMark>();
                        // When the first page has no assignmentMarks list, the same URL is fetched
                        // again through requestAll, which follows every page. A page that does not
                        // parse there throws a WebException out of this export.
                        if (markResult.assignmentMarks != null) {
                            marks = markResult.assignmentMarks;
                        }
                        else {
                            marks = requestAll(markResponse.Item1).Cast<AssignmentMark>().ToList();
                            if (marks == null) {
                                log.writeLog("failed to pull assignments from " + markResponse.Item1 + "\r\nresults: " + markResponse.Item2, false);
                            }
                        }
                        //create FlexAssignment scores (student assignment combo)
                        foreach (AssignmentMark mark in marks) {
                            // A score whose assignment id is missing from assignmentsById hits a null
                            // assignment. It is logged and skipped rather than stopping the
                            // export.
                            try {
                                FlexObject.FlexAssignmentScore newScore = new FlexObject.FlexAssignmentScore();
                                FlexObject.FlexAssignment assignment;
                                assignmentsById.TryGetValue(Convert.ToInt32(assignmentId), out assignment);
                                newScore.organizationid = assignment.organizationid;
                                newScore.assignmentid = mark.assignmentId.ToString();
                                newScore.studentinternalID = mark.studentId.ToString();
                                newScore.sectionid = assignment.sectionid;
                                newScore.grade = mark.alpha;
                                // A mark without a score prints as an empty string, because a null
                                // double? gives "" from ToString.
                                newScore.points = mark.score.ToString();

                                assignmentScores.Add(newScore);
                            }
                            catch (Exception ex) {
                                log.writeLog("failed to pull from " + markResponse.Item1 + "\r\nError: " + ex.Message, false);
                                log.writeLog(markResponse.Item2, false);
                            }
                        }
                    }

                    longList = FlexObject.getFlexFile(assignmentScores);
                    output = createFile(outputFileName, longList, truncateFile);
                    break;

                //AS Assessment & Assessment Grade go together. Assessments are created in DataLink UI as assignments, so 
                //AS Assessments map to DL assignments, AS assessments grades are like DL assignment scores
                case "Assessments":
                    List<FlexObject.FlexAssignment> flexAssessments = new List<FlexObject.FlexAssignment>();
                    // Each assessment becomes a FlexAssignment with only its id, name and maximum
                    // points set.
                    var assessments = requestAll(APIUrl, 500000);
                    List<Assessment> allAssessments = assessments.Cast<Assessment>().ToList();
                    foreach (Assessment assessment in allAssessments) {
                        FlexObject.FlexAssignment newFlexAssessment = new FlexObject.FlexAssignment();
                        newFlexAssessment.assignmentid = assessment.id.ToString();
                        newFlexAssessment.description = assessment.name;
                        newFlexAssessment.possible = assessment.maximumPoints.ToString();
                        flexAssessments.Add(newFlexAssessment);
                    }
                    longList = FlexObject.getFlexFile(flexAssessments);
                    output = createFile(outputFileName, longList, truncateFile);
                    break;

                case "Attendance":
                    // Reasons are keyed by a nullable int, so the int reason id of a daily record
                    // and the int? reason id of a period record can both be looked up.
                    var attendanceReasonsTempOnly = requestAll(url + "/v1/attendanceReasons", 500000);
                    List<AttendanceReason> allAttendanceReasonsOnly = attendanceReasonsTempOnly.Cast<AttendanceReason>().ToList();
                    Dictionary<int?, AttendanceReason> allAttendanceReasonDictionary = new Dictionary<int?, AttendanceReason>();

                    foreach (AttendanceReason attReason in allAttendanceReasonsOnly) {
                        allAttendanceReasonDictionary[attReason.id] = attReason;
                    }

                    // Students supply the school id and student number, which the attendance
                    // records themselves do not carry.
                    var StudentsAllTemp = requestAll(url + "/v1/students", 500000);
                    //get all students because they hold the orgids for some reason, we don't really know, because it just is...
                    List<Student> attendanceAllStudentsOnly = StudentsAllTemp.Cast<Student>().ToList();
                    List<FlexObject.FlexAttendance> flexAttendance = new List<FlexObject.FlexAttendance>();
                    ThreadedSender attendanceSender = new ThreadedSender(token);

                    //dictionary of hashes, keysplitname stuff, should be refactored maybe
                    Dictionary<int, Tuple<int, string>> keySplitHash = new Dictionary<int, Tuple<int, string>>();

                    //gather daily attendance and period attendance URLs asynchronously
                    foreach (Student student in attendanceAllStudentsOnly) {
                        // Two first-page URLs per student, one daily and one for periods, each
                        // with pageSize 1000. No further pages are requested, so at most 1000
                        // records of each kind are read per student.
                        attendanceSender.urlsToSend.Enqueue(url + "/v1/students/{id}/dailyAttendance?pageNo=1&pageSize=1000".Replace("{id}", student.id.ToString()));
                        attendanceSender.urlsToSend.Enqueue(url + "/v1/students/{id}/periodAttendance?pageNo=1&pageSize=1000".Replace("{id}", student.id.ToString()));

                        //there are no OrgIDs on these periodAttendance or dailyAttendances, so get the studentids from student
                        if (!keySplitHash.ContainsKey(student.id)) {
                            // Maps the student's internal id to its school id and student number;
                            // the first student read with a given id is kept.
                            keySplitHash[student.id] = new Tuple<int, string>(student.schoolId, student.idNumber);
                        }

                    }

                    // Failed requests have no entry in the list, so that student's records of that
                    // kind are left out.
                    List<Tuple<string, string>> allResponses = attendanceSender.sendQueue();

                    log.writeLog("Processing " + allResponses.Count().ToString() + " Attendance Records", false);

                    //convert responses to dailyattendance object array
                    foreach (Tuple<string, string> outcome in allResponses) {
                        // IDSPLIT is reset for each response, and within one response it keeps the
                        // last student found in the map.
                        Tuple<int, string> IDSPLIT = new Tuple<int, string>(0, "");
                        var resultsTemp = deserializeJson<RootObject>(outcome.Item2);
                        
                        // Responses are told apart by the word daily in their URL, and everything
                        // else is read as period attendance.
                        if (outcome.Item1.Contains("daily")) {
                            List<DailyAttendance> allDailyAttendanceOnly = resultsTemp.dailyAttendanceList;
                            
                            foreach(DailyAttendance da in allDailyAttendanceOnly) {
                                if (keySplitHash.ContainsKey(da.studentId)) {
                                    keySplitHash.TryGetValue(da.studentId, out IDSPLIT);
                                }

                                FlexObject.FlexAttendance newAttendance = new FlexObject.FlexAttendance();
                                AttendanceReason returnAttendanceReason = null;
                                
                                // The daily record's int reason id is converted to int? for this
                                // lookup, and an unknown id leaves the reason null.
                                allAttendanceReasonDictionary.TryGetValue(da.attendanceReasonId, out returnAttendanceReason);
                                newAttendance.organizationid = IDSPLIT.Item1.ToString();
                                newAttendance.studentid = IDSPLIT.Item2;
                                newAttendance.studentinternalID = da.studentId.ToString();
                                DateTime date;
                                DateTime.TryParse(da.date, out date);
                                newAttendance.date = date;

                                // Without a known reason, the description is the reason id as text
                                // and the category is the attendance status. A reason id of 9 that
                                // is not in the reason list gives description "9".
                                if (returnAttendanceReason != null) {
                                    newAttendance.description = returnAttendanceReason.name;
                                    newAttendance.category = returnAttendanceReason.code;
                                }
                                else {
                                    newAttendance.description = da.attendanceReasonId.ToString();
                                    newAttendance.category = da.attendanceStatus;
                                }
                                newAttendance.extras = new Dictionary<string, string>();
                                newAttendance.extras.Add("excusedStatus", da.excusedStatus);
                                newAttendance.extras.Add("attendanceStatus", da.attendanceStatus);
                                flexAttendance.Add(newAttendance);
                            }
                        }
                        else {
                            List<PeriodAttendanceList> periodAttendance = resultsTemp.periodAttendanceList;
                            
                            foreach (PeriodAttendanceList da in periodAttendance) {
                                if (keySplitHash.ContainsKey(da.studentId)) {
                                    keySplitHash.TryGetValue(da.studentId, out IDSPLIT);
                                }

                                FlexObject.FlexAttendance newAttendance = new FlexObject.FlexAttendance();
                                AttendanceReason returnAttendanceReason = null;
                                // A period record with no reason id skips the lookup, and its
                                // description below prints as an empty string, since a null int?
                                // gives "".
                                if(da.attendanceReasonId != null)
                                    allAttendanceReasonDictionary.TryGetValue(da.attendanceReasonId, out returnAttendanceReason);
                                newAttendance.organizationid = IDSPLIT.Item1.ToString();
                                newAttendance.studentid = IDSPLIT.Item2;
                                newAttendance.studentinternalID = da.studentId.ToString();
                                DateTime date;
                                DateTime.TryParse(da.date, out date);
                                newAttendance.date = date;

                                if (returnAttendanceReason != null) {

                                    newAttendance.description = returnAttendanceReason.name;
                                    newAttendance.category = returnAttendanceReason.code;
                                }
                                else {
                                    newAttendance.description = da.attendanceReasonId.ToString();
                                    newAttendance.category = da.attendanceStatus;
                                }

                                // Period records also carry the section, taken from their meeting
                                // time.
                                newAttendance.sectionid = da.meetingTime.sectionId.ToString();
                                newAttendance.extras = new Dictionary<string, string>();
                                newAttendance.extras.Add("excusedStatus", da.excusedStatus);
                                newAttendance.extras.Add("attendanceStatus", da.attendanceStatus);
                                flexAttendance.Add(newAttendance);
                            }
                        }
                      
                        
                    }

                    longList = FlexObject.getFlexFile(flexAttendance);
                    output = createFile(outputFileName, longList, truncateFile);
                    break;
                case "Daily Attendance":
                    //v1/dailyAttendance  3RD preference
                    //v1/periodAttendance 2nd preference but timely 
                    //v1/students/{Id}/periodAttendance,     
                    //v1/students/{Id}/dailyAttendance        2nd DAILY ATT

                    var attendanceReasonsTemp = requestAll(url + "/v1/attendanceReasons", 500000);
                    // This export reads the bulk attendance endpoints instead of making one
                    // request per student.
                    List<AttendanceReason> allAttendanceReasons = attendanceReasonsTemp.Cast<AttendanceReason>().ToList();
                    Dictionary<int?, AttendanceReason> allAttendanceDictionary = new Dictionary<int?, AttendanceReason>();

                    foreach (AttendanceReason attReason in allAttendanceReasons) {
                        allAttendanceDictionary[attReason.id] = attReason;
                    }
                   
                    var StudentsAll = requestAll(url + "/v1/students", 500000);
                    //get all students because they hold the orgids for some reason, we don't really know, because it just is...
                    List<Student> dailyAllStudents = StudentsAll.Cast<Student>().ToList();
                    List<FlexObject.FlexAttendance> flexAttendances = new List<FlexObject.FlexAttendance>();

                    //returns page x of 1000 records by sorted by date starting from most recent
                    //for the entire student population over 5K+
                    var dailyAttendancesResult = requestAll(url + "/v1/dailyAttendance?sortField=date&sortDirection=Descending", 10000);
                    // Both bulk lists are sorted newest first, and requestAll follows every
                    // nextPage, so the full history of both kinds is read in pages of 10000.
                    var periodAttendancesResult = requestAll(url + "/v1/periodAttendance?sortField=date&sortDirection=Descending", 10000);

                    //converts logic
                    List<DailyAttendance> dailyAttendances = dailyAttendancesResult.Cast<DailyAttendance>().ToList();
                    List<PeriodAttendanceList> periodAttendances = periodAttendancesResult.Cast<PeriodAttendanceList>().ToList();

                    //dictionary of hashes, keysplitname stuff, should be refactored maybe
                    Dictionary<int, Tuple<int, string>> studentSpecifierHash = new Dictionary<int, Tuple<int, string>>();

                    // Maps internal id to school id and student number; the first student read
                    // with a given id is kept.
                    foreach (Student student in dailyAllStudents) {
                        //there are no OrgIDs on these periodAttendance or dailyAttendances, so get the studentids from student
                        if (!studentSpecifierHash.ContainsKey(student.id)) {
                            studentSpecifierHash[student.id] = new Tuple<int, string>(student.schoolId, student.idNumber);
                        }

                    }

                    //process for daily attendance
                    foreach (DailyAttendance da in dailyAttendances) {
                        // IDSPLIT starts as school 0 and an empty student number. A record whose
                        // student is not in the map is written with those values.
                        Tuple<int, string> IDSPLIT = new Tuple<int, string>(0, "");

                        //checks if a key exists in the studentSpec dictionary
                        if (studentSpecifierHash.ContainsKey(da.studentId)) {
                            studentSpecifierHash.TryGetValue(da.studentId, out IDSPLIT);
                        }

                        FlexObject.FlexAttendance newAttendance = new FlexObject.FlexAttendance();
                        AttendanceReason returnAttendanceReason = null;

                        allAttendanceDictionary.TryGetValue(da.attendanceReasonId, out returnAttendanceReason);
                        newAttendance.organizationid = IDSPLIT.Item1.ToString();
                        newAttendance.studentid = IDSPLIT.Item2;
                        newAttendance.studentinternalID = da.studentId.ToString();
                        DateTime date;
                        DateTime.TryParse(da.date, out date);
                        newAttendance.date = date;

                        if (returnAttendanceReason != null) {
                            newAttendance.description = returnAttendanceReason.name;
                            newAttendance.category = returnAttendanceReason.code;
                        }
                        else {
                            newAttendance.description = da.attendanceReasonId.ToString();
                            newAttendance.category = da.attendanceStatus;
                        }
                        newAttendance.extras = new Dictionary<string, string>();
                        newAttendance.extras.Add("excusedStatus", da.excusedStatus);
                        newAttendance.extras.Add("attendanceStatus", da.attendanceStatus);
                        flexAttendances.Add(newAttendance);
                    }

                    //process for period attendance
                    foreach (PeriodAttendanceList da in periodAttendances) {
                        Tuple<int, string> IDSPLIT = new Tuple<int, string>(0, "");

                        if (studentSpecifierHash.ContainsKey(da.studentId)) {
                            studentSpecifierHash.TryGetValue(da.studentId, out IDSPLIT);
                        }

                        FlexObject.FlexAttendance newAttendance = new FlexObject.FlexAttendance();
                        AttendanceReason returnAttendanceReason = null;
                        
                        // As in the Attendance export, a null reason id skips the lookup and leads
                        // to an empty description.
                        if (da.attendanceReasonId != null)
                            allAttendanceDictionary.TryGetValue(da.attendanceReasonId, out returnAttendanceReason);
                        newAttendance.organizationid = IDSPLIT.Item1.ToString();
                        newAttendance.studentid = IDSPLIT.Item2;
                        newAttendance.studentinternalID = da.studentId.ToString();
                        DateTime date;
                        DateTime.TryParse(da.date, out date);
                        newAttendance.date = date;

                        if (returnAttendanceReason != null) {

                            newAttendance.description = returnAttendanceReason.name;
                            newAttendance.category = returnAttendanceReason.code;
                        }
                        else {
                            newAttendance.description = da.attendanceReasonId.ToString();
                            newAttendance.category = da.attendanceStatus;
                        }

                        newAttendance.sectionid = da.meetingTime.sectionId.ToString();
                        newAttendance.extras = new Dictionary<string, string>();
                        newAttendance.extras.Add("excusedStatus", da.excusedStatus);
                        newAttendance.extras.Add("attendanceStatus", da.attendanceStatus);
                        flexAttendances.Add(newAttendance);
                    }

                    longList = FlexObject.getFlexFile(flexAttendances);
                    output = createFile(outputFileName, longList, truncateFile);
                    break;

                case "Grade":
                    //returns grades for a student from the SECTIONS endpoint (querying grades per section)
                    var gradesTempOnly = requestAll(APIUrl, 500000);
                    //casts the values to specified object 
                    List<MarkingPeriodMark> allMarkingMarks = gradesTempOnly.Cast<MarkingPeriodMark>().ToList();
                    List<FlexObject.FlexGrade> allMarkingFlexMarks = new List<FlexObject.FlexGrade>();

                    // Each mark from APIUrl becomes one FlexGrade. termid is the marking period
                    // id, the same id the Term export uses for marking period terms.
                    foreach (MarkingPeriodMark mpm in allMarkingMarks) {
                        FlexObject.FlexGrade newFlexGrade = new FlexObject.FlexGrade();
                        newFlexGrade.studentinternalID = mpm.studentId.ToString();
                        newFlexGrade.sectionid = mpm.sectionId.ToString();
                        newFlexGrade.comments = mpm.comment;
                        newFlexGrade.overallGrade = mpm.mark.name;
                        newFlexGrade.termid = mpm.markingPeriodId.ToString();
                        newFlexGrade.organizationid = mpm.mark.schoolId.ToString();

                        // Alpha marks get an empty percent. Numeric marks print their numeric
                        // value, which is also empty when numeric is null.
                        if (mpm.mark.isAlpha) {
                            newFlexGrade.percent = "";
                        }
                        else {
                            newFlexGrade.percent = mpm.mark.numeric.ToString();
                        }
                        allMarkingFlexMarks.Add(newFlexGrade);
                    }
                    longList = FlexObject.getFlexFile(allMarkingFlexMarks);
                    output = createFile(outputFileName, longList, truncateFile);
                    break;
                case "Groups":
                    //there is no endpoint for this, as a result you call each students
                    //student endpoint. Skyward had populated program services so there is 
                    //a way to track some of these, FRM, Special Ed, etc; Essentially it is what tags
                    //are to the sis of Skyward.
                    var allStudentsOnly = requestAll(APIUrl, 500000);
                    List<Student> trueAllStudents = allStudentsOnly.Cast<Student>().ToList();
                    List<FlexObject.FlexGroups> groups = new List<FlexObject.FlexGroups>();

                    // One programinfo request per student, sent in parallel; only the first page
                    // of each response is read.
                    ThreadedSender programSender = new ThreadedSender(token);
                    foreach (Student student in trueAllStudents) {
                        // For example, url + "/v1/students/57/programinfo" for the student with
                        // internal id 57.
                        string thisUrl = $"{url}/v1/students/" + student.id.ToString() + "/programinfo";
                        programSender.urlsToSend.Enqueue(thisUrl);
                    }

                    List<Tuple<string, string>> allResponsesProgram = programSender.sendQueue();

                    foreach (Tuple<string, string> outcome in allResponsesProgram) {
                        // Index 6 of the split URL is the student's internal id, the segment after
                        // "students".
                        string studentInternalId = outcome.Item1.Split('/')[6];
                        // The programinfo body is one student object, so it is read as a Student
                        // rather than as a RootObject page.
                        var resultsTemp = deserializeJson<Student>(outcome.Item2);
                        DateTime today = DateTime.Today;

                        // Meal statuses and student statuses count only while their end date is
                        // after today. Disability codes also count when they have no end date,
                        // since only their end date is nullable.
                        foreach(StudentMealStatus sms in resultsTemp.studentMealStatuses) {
                            DateTime endDate = sms.endDate;
                            if (endDate > today) {
                                FlexObject.FlexGroups newFlexGroups = new FlexObject.FlexGroups();
                                newFlexGroups.organizationid = resultsTemp.schoolId.ToString();
                                newFlexGroups.accountid = resultsTemp.idNumber;
                                newFlexGroups.groupdefinitionid = sms.mealStatus.description;
                                // accounttype receives the internal id taken from the URL, while
                                // accountid holds the student number.
                                newFlexGroups.accounttype = studentInternalId;
                                groups.Add(newFlexGroups);
                            }
                        }
                        foreach (StudentDisabilityCode sdc in resultsTemp.studentDisabilityCodes) {
                            DateTime? endDate = sdc.endDate;
                            if (endDate == null || endDate > today) {
                                FlexObject.FlexGroups newFlexGroups = new FlexObject.FlexGroups();
                                newFlexGroups.organizationid = resultsTemp.schoolId.ToString();
                                newFlexGroups.accountid = resultsTemp.idNumber;
                                newFlexGroups.groupdefinitionid = sdc.disabilityCode.description;
                                newFlexGroups.accounttype = studentInternalId;
                                groups.Add(newFlexGroups);
                            }
                        }
                        foreach (StudentStatus ss in resultsTemp.studentStatuses) {
                            DateTime endDate = ss.endDate;
                            if (endDate > today) {
                                FlexObject.FlexGroups newFlexGroups = new FlexObject.FlexGroups();
                                newFlexGroups.organizationid = resultsTemp.schoolId.ToString();
                                newFlexGroups.accountid = resultsTemp.idNumber;
                                newFlexGroups.accounttype = studentInternalId;
                                newFlexGroups.groupdefinitionid = ss.status.description;
                                groups.Add(newFlexGroups);
                            }
                        }

                    }

                    longList = FlexObject.getFlexFile(groups);
                    output = createFile(outputFileName, longList, truncateFile);
                    break;
                //-------------------------BUS ROUTES | STUDENT BUS ASSIGNMENTS-------------------//
                case "Bus Route":
                    /////FIRST QUERY RETURN LIST OF BUS ROUTES
                    ///////SECOND QUERY RETURN LIST OF BUS STOPS 
                    ////9TH TRANSPORTATION SERVICE RETURN LIST OF STUDENT BUS ASSIGNMENTS
                    ///STEP 1 --> RETURN STUDENT OBJECT SCHOOLID
                    ///STEP 2 --> RETURN STUDENT BUS ASSIGNMENT LIST INCLUDING SCHOOLID
                    /////BIND OBJECT TO STUDENTS BUS STOP TYPE, BUS DIRECTION AND BUS TYPE
                    ////STORE BUS TYPE IN LIST<>
                    ///BIND OBJECT TO STUDENTS BUS ROUTE, BUS STOP TIME
                    ///STORE BUS STOP TIME IN LIST<>
                    ///BIND OBJECT TO STUDENTS BUS ROUTE
                    ///RETURN BUS STOP TYPE = List<9TH>.BusRouteType.BusType.code
                    ///STORE BUS TYPE IN LIST<>
                    ///BIND OBJECT TO STUDENTSBUS ROUTE, BUS STOP
                    ///RETURN BUS STOP TYPE = List<9TH>.BusRouteType.BusType.Code
                    ///STORE BUS TYPE IN LIST<>
                    ///PRINT BUS TYPE, BUS DIRECTION AND BUS TYPE, BUS ROUTE, BUS STOP TIME TO FlexBusRoute.cs with FlexObject write method
                    var getbusroutesbulk = requestAll(url + "/v1/transportation/BusRoutes", 1000);
                    // Bus routes are keyed by id and looked up from each student bus assignment
                    // below.
                    List<BusRoute> allBusRoutesWS = getbusroutesbulk.Cast<BusRoute>().ToList();
                    Dictionary<int, BusRoute> busroutedict = new Dictionary<int, BusRoute>();
                    // The full student list supplies each assignment's school id, keyed by
                    // internal id.
                    var StudentsAll2 = requestAll(url + "/v1/students", 500000);
                    //returns a list of students using a key pair cast
                    List<Student> allStudents2 = StudentsAll2.Cast<Student>().ToList();
                    //returns dictionary of student ids and student id number using key pairs 
                    Dictionary<int, Tuple<int, string>> keySplitHash2 = new Dictionary<int, Tuple<int, string>>();

                    //creates a dictionary of the students properties based on their eSchool id's
                    foreach (Student student in allStudents2) {
                        // The first student read with a given internal id is kept.
                        if (!keySplitHash2.ContainsKey(student.id)) {
                            keySplitHash2[student.id] = new Tuple<int, string>(student.schoolId, student.idNumber);
                        }
                    }

                    //iterates through all bus routes in wrapper and 
                    //casts them to Dictionary
                    foreach (BusRoute route in allBusRoutesWS) {
                        // The first route read with a given id is kept.
                        if (!busroutedict.ContainsKey(route.id)) {
                            busroutedict[route.id] = route;
                        }
                    }

                    // The student bus assignments come from APIUrl in pages of 10000.
                    var StudentBusRoutes = requestAll(APIUrl, 10000);
                    //cast the results to c#
                    List<StudentBu> allStudentBus = StudentBusRoutes.Cast<StudentBu>().ToList();
                    //flex bus route
                    List<FlexObject.FlexBusRoute> flexBusRoutes = new List<FlexObject.FlexBusRoute>();
                    
                    //iteterates over bus routes
                    foreach(StudentBu stuB in allStudentBus)
                    {
                        Tuple<int, string> IDSPLIT = new Tuple<int, string>(0, "");
                        //temp variables as null
                        BusRoute busRoute = null;

                        
                        // TryGetValue sets IDSPLIT to null for a student who is not in the map.
                        // IDSPLIT.Item1 then throws inside the try below, and the catch logs that
                        // student and skips the assignment.
                        keySplitHash2.TryGetValue(stuB.studentId, out IDSPLIT);
                        // busRoute stays null for a route that is not in the route list, and busid
                        // is then null.
                        busroutedict.TryGetValue(stuB.busRouteId, out busRoute);

                        // Assignments whose stop name contains this text are left out of the file.
                        if (stuB.busStop.name.Contains("NOT ELIGIBLE FOR TRANSPORTATION"))
                        {
                            continue;
                        }

                        //FlexObject Bus Route
                        FlexObject.FlexBusRoute newFlexBusRoute = new FlexObject.FlexBusRoute();

                        try { 
                            newFlexBusRoute.organizationid = IDSPLIT.Item1.ToString();
                        }catch(Exception catchException)
                        {
                            log.writeLog("No Org entry for student: " + stuB.studentId, false);
                            continue;
                        }
                        //returns student id # for flex bus routes
                        newFlexBusRoute.studentid = stuB.student.idNumber;
                        ////returns bus route for flex bus routes (none when the route is not in the route list)
                        newFlexBusRoute.busid = busRoute?.route;
                        //gets stop type
                        newFlexBusRoute.routeDescription = stuB.busStop.name;

                        if (stuB.busStop.busRouteType.busType.description == "AM")
                        {
                            newFlexBusRoute.dropOffTime = stuB.busStop.busTime;
                        }
                        else
                        {
                            newFlexBusRoute.dropOffTime = stuB.busStop.busTime;
                        }
                        // The address comes from the nested student household's physical address,
                        // so each assignment needs the student, household and physicalAddress
                        // objects.
                        newFlexBusRoute.address1 = stuB.student.household.physicalAddress.addressLine1;
                        newFlexBusRoute.city = stuB.student.household.physicalAddress.cityName;
                        newFlexBusRoute.state = stuB.student.household.physicalAddress.stateAbbr;
                        newFlexBusRoute.zip = stuB.student.household.physicalAddress.zip;
                        // routeType is the bus type description of the stop's route type.
                        newFlexBusRoute.routeType = stuB.busStop.busRouteType.busType.description;

                        flexBusRoutes.Add(newFlexBusRoute);
                    }

                    longList = FlexObject.getFlexFile(flexBusRoutes);
                    output = createFile(outputFileName, longList, truncateFile);
                    break;
                //----------------------REACH APPLICATION--------------------------------//
                case "Organization-Reach":
                    // Schools are requested 500 per page, as in the Flex Organization export.
                    var schoolsReach = requestAll(APIUrl, 500);
                    List<School> allSchoolsReach = schoolsReach.Cast<School>().ToList();
                    List<ReachObject.ReachOrganization> organizationsReach = new List<ReachObject.ReachOrganization>();

                    foreach (School school in allSchoolsReach) {
                        ReachObject.ReachOrganization newOrgReach = new ReachObject.ReachOrganization();
                        newOrgReach.refschoolid = school.id.ToString();
                        newOrgReach.name = school.name;
                        newOrgReach.contact = school.phoneNumber;
                        newOrgReach.setOrganizationType(school.name);
                        organizationsReach.Add(newOrgReach);
                    }

                    //This calls a method in ReachObject.cs

                    longList = ReachObject.getReachFile(organizationsReach);
                    output = createFile(outputFileName, longList, truncateFile);
                    break;
                // Follows the steps of the Student export, including the per-student household
                // request for language, but fills ReachStudent fields and writes through
                // ReachObject.getReachFile.
                case "Students-Reach":
                    var studentsReach = requestAll(APIUrl, 500000);
                    List<Student> allStudentsReach = studentsReach.Cast<Student>().ToList();
                    List<ReachObject.ReachStudent> studentReachList = new List<ReachObject.ReachStudent>();
                    //returns all counselors students and student's counselor
                    Dictionary<string, string> counselorStudentsReach = returnCounselors();
                    //returns all advisors students and student's advisor
                    Dictionary<string, string> advisorStudentsReach = returnAdvisors();
                    var allStudentUsersReach = requestAll(url + "/v1/studentusers", 500000);
                    //subsequent API call to get username for individual student
                    List<StudentUsers> allStudentUserListReach = allStudentUsersReach.Cast<StudentUsers>().ToList();
                    Dictionary<string, StudentUsers> allStudentHashReach = new Dictionary<string, StudentUsers>();

                    //creates a hash of student IDs and each students webloginID
                    foreach (StudentUsers su in allStudentUserListReach) {
                        // As in the Student export, a later account with the same studentNumber
                        // replaces the earlier one.
                        allStudentHashReach[su.studentNumber] = su;
                    }
                    foreach (Student student in allStudentsReach) {
                        string language = "";
                        //API call to get language if not included in Students property
                        try {
                            // A blocking, paged request per student. Any exception inside the try
                            // leaves the language empty.
                            var recallStudents = requestAll(url + "/v1/household/" + student.householdId.ToString() + "/students", 500000);
                            List<Student> allRecallStudents = recallStudents.Cast<Student>().ToList();

                            foreach (Student innerStudent in allRecallStudents) {
                                if (innerStudent.id == student.id) {
                                    language = innerStudent.language.name;
                                }
                            }
                        }
                        catch {
                            language = "";
                        }

                        string studentCounselor = "";
                        //tries to get the students counselor/advisor
                        if (counselorStudentsReach.ContainsKey(student.idNumber)) {
                            counselorStudentsReach.TryGetValue(student.idNumber, out studentCounselor);
                        }
                        string studentAdvisor = "";
                        if (advisorStudentsReach.ContainsKey(student.idNumber)) {
                            advisorStudentsReach.TryGetValue(student.idNumber, out studentAdvisor);
                        }
                        //creates a new student object for Flex
                        ReachObject.ReachStudent newStudentReach = new ReachObject.ReachStudent();
                        StudentUsers newStudentUsersReach;
                        // A student without an account leaves this null, and the try around
                        // loginid below writes an empty login.
                        allStudentHashReach.TryGetValue(student.idNumber, out newStudentUsersReach);
                        newStudentReach.refschoolid = student.schoolId.ToString();
                        newStudentReach.firstname = student.firstName;
                        newStudentReach.lastname = student.lastName;
                        newStudentReach.middlename = student.middleName;
                        DateTime birth = new DateTime();
                        DateTime.TryParse(student.dateOfBirth, out birth);
                        // An unparsable birth date stays DateTime.MinValue, and a parsed date is
                        // shifted by the server's local offset.
                        newStudentReach.birthDate = birth.ToUniversalTime();
                        newStudentReach.gradeLevel = student.grade;
                        newStudentReach.language = language;
                        newStudentReach.emailAddresses["home"] = new List<string>();
                        newStudentReach.emailAddresses["home"].Add(student.email);

                        if (student.gender == "Female")
                            newStudentReach.gender = ReachObject.Genders.F;
                        else if (student.gender == "Male")
                            newStudentReach.gender = ReachObject.Genders.M;

                        newStudentReach.refuserid = student.idNumber;
                        //try to log them in using their solid source id (student number from SIS) and
                        //also supply the email that is used as their username for eSchool
                        try {
                            newStudentReach.loginid = newStudentUsersReach.userId;
                        }
                        catch {
                            newStudentReach.loginid = "";
                        }
                        studentReachList.Add(newStudentReach);
                    }
                    //convert to format DL understands
                    longList = ReachObject.getReachFile(studentReachList);
                    //create output file
                    output = createFile(outputFileName, longList, truncateFile);

                    break;
                default:
                    break;
            }
            timeTest.Stop();
            TimeSpan ts = timeTest.Elapsed;

            // Example: 1 hour, 5 minutes and 7.042 seconds prints as "01 hours 05 minutes 07.042
            // seconds".
            string elapsedTime = String.Format("{0:00} hours {1:00} minutes {2:00}.{3:000} seconds",
                ts.Hours, ts.Minutes, ts.Seconds,
                ts.Milliseconds);

            // The log line carries the export name in upper case, and it is written for an unknown
            // name too.
            log.writeLog(name.ToUpper() + " query completed in: " + elapsedTime, false);
            return output;
        }

        //this method takes the characteristics of the url url and executes the get methods
        private class APIRequest {
            /// <summary>
            /// Built once in the constructor, so each APIRequest sends exactly one GET.
            /// </summary>
            private HttpWebRequest request;

            /// <summary>
            /// Holds the body on success, or text starting with " Error getting the JSON" on
            /// failure. It starts empty, so a reader polling it before the request ends sees "".
            /// </summary>
            public string result { get; set; }
            /// <summary>
            /// Set only on success, and after result, which lets ThreadedSender use a non-null
            /// value as its sign that a usable body is ready.
            /// </summary>
            public string statusCode { get; set; }
            /// <summary>
            /// Kept so ThreadedSender can return each body together with the URL it came from.
            /// </summary>
            public string url { get; set; }

            public APIRequest(string u, string token) {
                url = u;
                request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                // Every request carries the token given at construction as a Bearer authorization
                // header.
                request.Headers.Add("Authorization", "Bearer " + token);
                //Close connection, for API throttling
                request.KeepAlive = false;
                result = "";
                
            }

            //this method sends the actual request
            public void sendRequest() {

                DataLinkLogger LOGGER = new DataLinkLogger();
                HttpWebResponse response;
                
                try {
                    // GetResponse throws WebException for HTTP error statuses as well as for
                    // network failures, so both reach the catch below.
                    response = (HttpWebResponse)request.GetResponse();

                    // The body is decoded as UTF-8, as the API sends it.
                    using (var streamReader = new StreamReader(
                        response.GetResponseStream(),
                        Encoding.UTF8))
                    {
                        result = streamReader.ReadToEnd();
                        statusCode = response.StatusDescription;
                    }
                }
                catch (WebException ex) {
                   // ex.Response carries the HTTP response for a status error and is null when no
                   // response arrived.
                   response = (HttpWebResponse)ex.Response;

                    // With no HTTP response (a timeout, a refused connection), the result is the
                    // exception message behind the same "Error" marker.
                    if (response == null) {
                        result = " Error getting the JSON: " + ex.Message;
                        return;
                    }
                    using (var streamReader = new StreamReader(
                        response.GetResponseStream(),
                        Encoding.UTF8))
                    {
                        // Example: a 401 gives " Error getting the JSON: Status:Unauthorized
                        // Body:" followed by the body. The word Error in this text is what
                        // sendQueue looks for.
                        result = " Error getting the JSON: Status:"
                            + response.StatusCode + " Body:" + streamReader.ReadToEnd();
                    }

                }

                // Reached after a success or after an HTTP error; the branch without a response
                // returns earlier, having nothing to dispose.
                response.Dispose();
                //this method if called will call the GC method but no affect on the sync will occur
                GC.Collect();
            }
        }
        /// <summary>
        /// Excecutes API pull of json, copies that json to a concurrent queue and sends back when all api pulls are complete
        /// It's up to the outside query to build the object from the data.
        /// </summary>
        public class ThreadedSender {
            /// <summary>
            /// Callers fill this queue before calling sendQueue, which empties it as requests
            /// start.
            /// </summary>
            public Queue<string> urlsToSend { get; set; }
            public bool done;
            /// <summary>
            /// The sender's own copy of the token, given at construction. GetNewToken replaces it,
            /// and only requests started after that use the new value.
            /// </summary>
            private string token;
            /// <summary>
            /// Pairs of URL and body. The list lives on the instance, so every pair ever received
            /// stays in it.
            /// </summary>
            public List<Tuple<string, string>> responses { get; set; }

            /// <summary>
            /// Starts with an empty queue and an empty response list; done starts false.
            /// </summary>
            public ThreadedSender(string t) {
                token = t;
                urlsToSend = new Queue<string>();
                done = false;
                responses = new List<Tuple<string, string>>();

            }
             /// <summary>
             /// Requests a token with the static url and credentials of the last constructor call.
             /// Unless the response text equals the error phrase, ignoring case, it parses the
             /// response and stores its access_token as this sender's token. Requests already
             /// running keep the old one.
             /// </summary>
             public void GetNewToken()
            {
                //requests a fresh OAuth token for the eSchoolData AS API
                string results =  OAuth.getOauth2Token(eSchoolDataQueryExecuter.url + "/v1/auth/token", eSchoolDataQueryExecuter.clientId
                , eSchoolDataQueryExecuter.clientSecret, "grant_type=client_credentials");

                //if the call failed the content recieved is an error message
                if(results.ToLower() != "error getting the json")
                {
                    //this parses the response
                    Dictionary<string, string> authresults = JsonConvert.DeserializeObject<Dictionary<string, string>>(results);
                    //this picks only the token out from the deserialized object
                    authresults.TryGetValue("access_token", out token);
                }
                
                
            }

            /// <summary>
            /// Runs the queued GETs on separate threads and returns URL and body pairs for the
            /// requests that succeeded, in the order they finished. The loop polls: each pass may
            /// start one request, then scans the running ones for a result, and it ends once the
            /// queue is empty and nothing is running.
            /// </summary>
            public List<Tuple<string, string>> sendQueue() {
                DataLinkLogger LOGGER = new DataLinkLogger();
                
                List<APIRequest> runningRequests = new List<APIRequest>();
                List<APIRequest> failedRequests = new List<APIRequest>();
                List<APIRequest> wantRemove = new List<APIRequest>();
                //sets each call as its own thread, this goes over 10 at a time and will return over 100K records over a bulk job
                while (true) {
                    // At most one request starts per pass, and only while fewer than 11 are
                    // running.
                    if(runningRequests.Count < 11 && urlsToSend.Count > 0) {

                        // The token is refreshed when the remaining count is a multiple of 1000
                        // just before a dequeue. With 2500 URLs this happens when 2000 and when
                        // 1000 remain.
                        if(urlsToSend.Count % 1000 == 0)
                        {
                            GetNewToken();
                        }

                        string thisUrl = urlsToSend.Dequeue();
                        APIRequest request = new APIRequest(thisUrl, token);

                        // Each request runs sendRequest on a thread of its own. The thread is
                        // never joined, so completion is seen only through the request's
                        // statusCode and result.
                        Thread worker = new Thread(request.sendRequest);
                        worker.Start();
                        runningRequests.Add(request);
                    }

                    foreach (APIRequest request in runningRequests) {

                        // A response is accepted once sendRequest has set the status text, which it
                        // does only on success and after the body, so a short body is accepted too.
                        if (request.statusCode != null) {
                            // Only successful requests reach responses, because statusCode stays
                            // null on every error path of sendRequest.
                            responses.Add(new Tuple<string, string>(request.url, request.result));
                            wantRemove.Add(request);
                        }
                        // A failed request has error text in result and a null statusCode. It
                        // leaves the running list without a response, so its URL yields no data
                        // and is not retried.
                        if (request.result.Contains("Error")) {
                            failedRequests.Add(request);
                        }
                    }

                    // Finished and failed requests are removed only after the scan, because the
                    // running list cannot change while foreach walks it.
                    runningRequests = runningRequests.Except(wantRemove).ToList();
                    runningRequests = runningRequests.Except(failedRequests).ToList();
                    wantRemove.Clear();
                    //quit when no urls remain to send and no requests are still running
                    if (runningRequests.Count == 0 && urlsToSend.Count == 0)
                        break;
                }

                return responses;
            }
        }
        //END JSON ESCHOOLDATA QUERY EXECUTION METHOD

        //-------------------START DESERIALIZED OBJECTS FOR ESCHOOLDATA-------------------//
        public class Street {
            /// <summary>
            /// Street, City, State and Country are nested inside Address. The exports read the name
            /// of city and of state.
            /// </summary>
            public int id { get; set; }
            public string name { get; set; }
        }

        public class City {
            public int id { get; set; }
            public string name { get; set; }
        }

        public class State {
            public int id { get; set; }
            public string name { get; set; }
            public object shortName { get; set; }
        }

        public class Country {
            public int id { get; set; }
            public string name { get; set; }
            public string shortName { get; set; }
            public object createdBy { get; set; }
            public object createdOn { get; set; }
            public object modifiedBy { get; set; }
            public object modifiedOn { get; set; }
        }

        /// <summary>
        /// The exports read id, name, maxPoints, categoryId and the two date strings. The dates
        /// stay strings here: executeQuery writes them as they are, and getAssignments parses them.
        /// </summary>
        public class Assignment {
            public int id { get; set; }
            public string name { get; set; }
            public string description { get; set; }
            public int maxPoints { get; set; }
            public double multiplier { get; set; }
            public int categoryId { get; set; }
            public string dueDate { get; set; }
            public int publishType { get; set; }
            public string publishedDate { get; set; }
            public int createdBy { get; set; }
            public string createdOn { get; set; }
            public int modifiedBy { get; set; }
            public string modifiedOn { get; set; }
        }

        /// <summary>
        /// score is nullable, and a missing score prints as an empty string. assignmentId and
        /// studentId join a mark to its assignment and to the student's internal id.
        /// </summary>
        public class AssignmentMark {
            public int id { get; set; }
            public string alpha { get; set; }
            public double? score { get; set; }
            public double? bonus { get; set; }
            public double? penalty { get; set; }
            public string comment { get; set; }
            public int assignmentId { get; set; }
            public int studentId { get; set; }
            public int createdBy { get; set; }
            public string createdOn { get; set; }
            public int modifiedBy { get; set; }
            public string modifiedOn { get; set; }
        }

        /// <summary>
        /// id is the key of every address map, and it joins to mailingAddressId. poBox is an
        /// object, and only its ToString text is used after "P.O. Box ".
        /// </summary>
        public class Address {
            public int id { get; set; }
            public object poBox { get; set; }
            public string addressLine1 { get; set; }
            public string addressLine2 { get; set; }
            public object cityName { get; set; }
            public object stateAbbr { get; set; }
            public string zip { get; set; }
            public string zipPlus { get; set; }
            public Street street { get; set; }
            public City city { get; set; }
            public State state { get; set; }
            public Country country { get; set; }
            public int createdBy { get; set; }
            public DateTime createdOn { get; set; }
            public int? modifiedBy { get; set; }
            public DateTime? modifiedOn { get; set; }
        }

        /// <summary>
        /// Unlike the period attendance records, attendanceReasonId here is a plain int, so every
        /// daily record takes part in the reason lookup.
        /// </summary>
        public class DailyAttendance {
            public int id { get; set; }
            public string date { get; set; }
            public int studentId { get; set; }
            public bool isLocked { get; set; }
            public bool verified { get; set; }
            public int note { get; set; }
            public int attendanceReasonId { get; set; }
            public string attendanceStatus { get; set; }
            public string excusedStatus { get; set; }
            public object tardyTime { get; set; }
            public object comment { get; set; }
            public int createdBy { get; set; }
            public DateTime createdOn { get; set; }
            public int modifiedBy { get; set; }
            public DateTime modifiedOn { get; set; }
        }

        public class TodaysAttendance {
            public int id { get; set; }
            public string date { get; set; }
            public int studentId { get; set; }
            public bool isLocked { get; set; }
            public bool verified { get; set; }
            public int note { get; set; }
            public int attendanceReasonId { get; set; }
            public string attendanceStatus { get; set; }
            public string excusedStatus { get; set; }
            public DateTime tardyTime { get; set; }
            public object comment { get; set; }
            public int createdBy { get; set; }
            public DateTime createdOn { get; set; }
            public int modifiedBy { get; set; }
            public DateTime modifiedOn { get; set; }

        }

        /// <summary>
        /// Staff phones are sorted by code (W, HP, CP), while contact phones are sorted by the
        /// lowercased name.
        /// </summary>
        public class PhoneType {
            public string name { get; set; }
            public string code { get; set; }
        }

        /// <summary>
        /// The phone record used in a teacher's phone list and inside a contact's Phone link.
        /// </summary>
        public class Phone2 {
            public int id { get; set; }
            public string number { get; set; }
            public string extension { get; set; }
            public string description { get; set; }
            public bool isListed { get; set; }
            public PhoneType phoneType { get; set; }
            public int createdBy { get; set; }
            public string createdOn { get; set; }
            public int modifiedBy { get; set; }
            public string modifiedOn { get; set; }
        }

        /// <summary>
        /// A contact's link to a phone. A priority of 1 sends the number to the primary list in the
        /// Parent export.
        /// </summary>
        public class Phone {
            public int id { get; set; }
            public int priority { get; set; }
            public Phone2 phone { get; set; }
            public int createdBy { get; set; }
            public string createdOn { get; set; }
            public int modifiedBy { get; set; }
            public string modifiedOn { get; set; }
        }
        /// <summary>
        /// Contact emails; the Parent export reads only the email text.
        /// </summary>
        public class Email {
            public int id { get; set; }
            public string email { get; set; }
            public EmailType emailType { get; set; }
            public int createdBy { get; set; }
            public DateTime createdOn { get; set; }
            public int modifiedBy { get; set; }
            public DateTime modifiedOn { get; set; }
        }

        /// <summary>
        /// The phone record inside PeoplePhone, read by the second pass of the Staff export.
        /// </summary>
        public class StaffPhone {
            public int id { get; set; }
            public string number { get; set; }
            public string extension { get; set; }
            public string description { get; set; }
            public object isListed { get; set; }
            public PhoneType phoneType { get; set; }
        }

        /// <summary>
        /// The Organization exports read id, name and phoneNumber, and the Flex export also reads
        /// the address with its city and state.
        /// </summary>
        public class School {
            public int id { get; set; }
            public string name { get; set; }
            public string code { get; set; }
            public string stateBEDSCode { get; set; }
            public string locationCode { get; set; }
            public string phoneNumber { get; set; }
            public Address address { get; set; }
            public int sortId { get; set; }
        }

        /// <summary>
        /// Used for list items and, in the Groups export, for a whole programinfo response, which
        /// is why it carries the meal, disability and status lists. id is the internal id and
        /// idNumber the student number, and the exports key their maps by one or the other.
        /// </summary>
        public class Student {
            public int id { get; set; }
            public string lastName { get; set; }
            public string firstName { get; set; }
            public string middleName { get; set; }
            public string nickName { get; set; }
            public string idNumber { get; set; }
            public string stateIdNumber { get; set; }
            public string userId { get; set; }
            public string ssn { get; set; }
            public string dateOfBirth { get; set; }
            public object birthCountry { get; set; }
            public string gender { get; set; }
            public bool? hispanicLatino { get; set; }
            public string race { get; set; }
            public string grade { get; set; }
            public string email { get; set; }
            public object phone { get; set; }
            public int? schedulingGradeId { get; set; }
            public int? schedulingSchoolId { get; set; }
            public int schoolId { get; set; }
            public int householdId { get; set; }
            /// <summary>
            /// A string, so the extras write it as it is.
            /// </summary>
            public string isPreRegistered { get; set; }
            public int createdBy { get; set; }
            public string createdOn { get; set; }
            public int modifiedBy { get; set; }
            public string modifiedOn { get; set; }
            public int? advisorId { get; set; }
            public int? counselorId { get; set; }
            public string suffix { get; set; }
            public string dateEnteredNinthGrade { get; set; }
            public object anticipatedEnrollmentDate { get; set; }
            public DateTime enrollmentDate { get; set; }
            public Household household { get; set; }
            public string dateEnteredDistrict { get; set; }
            public object projectedGraduationYear { get; set; }
            public string dateEnteredUS { get; set; }
            public int yearsInUS { get; set; }
            public object cohort { get; set; }
            public Language language { get; set; }
            public Homeroom homeroom { get; set; }
            public string homeroomTeacher { get; set; }
            public string homeroomClass { get; set; }
            public object advisor { get; set; }
            public Counselor counselor { get; set; }
            public object studentIdContainers { get; set; }
            public string altIdNumber { get; set; }
            public object cityId { get; set; }
            public object lunchId { get; set; }
            public object libraryId { get; set; }
            public object homeSchoolId { get; set; }
            public object bocesId { get; set; }
            public string integrationId { get; set; }
            public object studentFundingSources { get; set; }
            public object studentProgramServices { get; set; }
            public List<StudentMealStatus> studentMealStatuses { get; set; }
            public List<StudentDisabilityCode> studentDisabilityCodes { get; set; }
            public List<StudentStatus> studentStatuses { get; set; }
            public string objectId { get; set; }
            public string cohortYear { get; set; }
            public object projectGradDate { get; set; }
            public object studentRelatedServices { get; set; }
            public int photoId { get; set; }
            public DateTime photoLastModified { get; set; }
            public object studentDualEnrollments { get; set; }
            public object studentMultiRacials { get; set; }
            public object studentTransfers { get; set; }
            public object studentLearningCodes { get; set; }
            public object studentPhotos { get; set; }
            public object studentPreviousCourses { get; set; }
        }

        /// <summary>
        /// endDate is not nullable here, so a status counts in the Groups export only while its end
        /// date is after today.
        /// </summary>
        public class StudentStatus {
            public int id { get; set; }
            public DateTime startDate { get; set; }
            public DateTime endDate { get; set; }
            public int studentId { get; set; }
            public int statusId { get; set; }
            public Status status { get; set; }
            public int? endReasonId { get; set; }
            public EndReason endReason { get; set; }
            public int createdBy { get; set; }
            public DateTime createdOn { get; set; }
            public int modifiedBy { get; set; }
            public DateTime modifiedOn { get; set; }
        }
        public class EndReason {
            public int id { get; set; }
            public string name { get; set; }
            public string codeDesc { get; set; }
        }
        public class Status {
            public int id { get; set; }
            public string code { get; set; }
            public string description { get; set; }
            public int createdBy { get; set; }
            public DateTime createdOn { get; set; }
            public int modifiedBy { get; set; }
            public DateTime modifiedOn { get; set; }
        }
        /// <summary>
        /// endDate is nullable, and a code without an end date counts in the Groups export.
        /// </summary>
        public class StudentDisabilityCode {
            public int id { get; set; }
            public int studentId { get; set; }
            public int disabilityCodeId { get; set; }
            public DateTime? startDate { get; set; }
            public DateTime? endDate { get; set; }
            public int? endReasonId { get; set; }
            public DisabilityCode disabilityCode { get; set; }
            public int createdBy { get; set; }
            public DateTime createdOn { get; set; }
            public int modifiedBy { get; set; }
            public DateTime modifiedOn { get; set; }
        }
        public class DisabilityCode {
            public int id { get; set; }
            public string code { get; set; }
            public string description { get; set; }
            public int createdBy { get; set; }
            public DateTime createdOn { get; set; }
            public int modifiedBy { get; set; }
            public DateTime modifiedOn { get; set; }
        }
        /// <summary>
        /// As with statuses, endDate must be after today for the meal status to count in the Groups
        /// export.
        /// </summary>
        public class StudentMealStatus {
            public int id { get; set; }
            public DateTime endDate { get; set; }
            public DateTime startDate { get; set; }
            public int mealStatusId { get; set; }
            public int studentId { get; set; }
            public MealStatus mealStatus { get; set; }
            public int createdBy { get; set; }
            public DateTime createdOn { get; set; }
            public int? modifiedBy { get; set; }
            public DateTime modifiedOn { get; set; }
        }
        public class MealStatus {
            public int id { get; set; }
            public string code { get; set; }
            public string description { get; set; }
            public int createdBy { get; set; }
            public DateTime createdOn { get; set; }
            public object modifiedBy { get; set; }
            public object modifiedOn { get; set; }
        }

        public class Homeroom {
            public int id { get; set; }
            public string number { get; set; }
            public string wing { get; set; }
            public string floor { get; set; }
            public string description { get; set; }
            public int capacity { get; set; }
            public int schoolId { get; set; }
            public object department { get; set; }
            public int createdBy { get; set; }
            public DateTime createdOn { get; set; }
            public int modifiedBy { get; set; }
            public DateTime modifiedOn { get; set; }
        }

        /// <summary>
        /// studentNumber joins to Student.idNumber, and userId becomes the student's login.
        /// </summary>
        public class StudentUsers {
            public string userId { get; set; }
            public int studentId { get; set; }
            public string studentNumber { get; set; }
        }

        /// <summary>
        /// contactId joins to StudentContact.contactId, and userId becomes the parent's login.
        /// </summary>
        public class ContactUsers {
            public int id { get; set; }
            public int createdBy { get; set; }
            public string createdOn { get; set; }
            public int modifiedBy { get; set; }
            public string modifiedOn { get; set; }
            public int contactId { get; set; }
            public string userId { get; set; }
        }
        /// <summary>
        /// getCurrentSchoolYearID returns the id of the first year with isCurrentYear set.
        /// </summary>
        public class SchoolYear {
            public int id { get; set; }
            public string name { get; set; }
            public string shortName { get; set; }
            public bool isCurrentYear { get; set; }
            public bool isNextYear { get; set; }
            public string startDate { get; set; }
            public string endDate { get; set; }
        }

        /// <summary>
        /// numeric is nullable. isAlpha decides whether the Grade export writes a percent.
        /// </summary>
        public class Mark {
            public int id { get; set; }
            public string name { get; set; }
            public int schoolId { get; set; }
            public bool isAlpha { get; set; }
            public int sortId { get; set; }
            public int createdBy { get; set; }
            public string createdOn { get; set; }
            public int modifiedBy { get; set; }
            public string modifiedOn { get; set; }
            public double? numeric { get; set; }
        }

        /// <summary>
        /// markingPeriodId is resolved against marking period ids first and semester ids second in
        /// executeQuery, and is written as termid by the Grade export.
        /// </summary>
        public class MarkingPeriodMark {
            public int id { get; set; }
            public int studentId { get; set; }
            public int sectionId { get; set; }
            public int markingPeriodId { get; set; }
            public Mark mark { get; set; }
            public int createdBy { get; set; }
            public string createdOn { get; set; }
            public int modifiedBy { get; set; }
            public string modifiedOn { get; set; }
            public string comment { get; set; }
        }

        public class PeriodAttendance {
            public int id { get; set; }
            public string date { get; set; }
            public int studentId { get; set; }

            public MeetingTime meetingTime { get; set; }

            public int? attendanceReasonId { get; set; }

            public string attendanceStatus { get; set; }
            public string excusedStatus { get; set; }
            public bool isEarlyDismissal { get; set; }
            public int actualMinutes { get; set; }
            public string createdOn { get; set; }
            public string modifiedOn { get; set; }
            public int? createdBy { get; set; }
            public string comment { get; set; }
            public int? modifiedBy { get; set; }
            public int? earlyDismissalAttendanceReasonId { get; set; }
            public string tardyTime { get; set; }


        }
        /// <summary>
        /// semesterNumbers is a comma-separated list read by getSectionDates. periodFrom, periodTo,
        /// startTime and endTime build the time equivalency key, and teacher may be null.
        /// </summary>
        public class MeetingTime {
            public int id { get; set; }
            public int sectionId { get; set; }
            public string roomNumber { get; set; }
            public string semesterNumbers { get; set; }
            public string bellScheduleDay { get; set; }
            public int periodFrom { get; set; }
            public int periodTo { get; set; }
            public string startTime { get; set; }
            public string endTime { get; set; }
            public int roomId { get; set; }
            public object cycle { get; set; }
            public Teacher teacher { get; set; }
            public List<object> teachers { get; set; }
            public object markingPeriods { get; set; }
            public object semesterPattern { get; set; }

        }
        /// <summary>
        /// householdId joins to HouseholdList.id and mailingAddressId to Address.id. contactType
        /// and isDeceased decide the role and whether the parent is written.
        /// </summary>
        public class Contact {
            public int id { get; set; }
            public int personId { get; set; }
            public string firstName { get; set; }
            public string lastName { get; set; }
            public string middleName { get; set; }
            public string suffix { get; set; }
            public string gender { get; set; }
            public string salutation { get; set; }
            public int contactType { get; set; }
            public int householdId { get; set; }
            public bool isHouseholdHead { get; set; }
            public bool isDeceased { get; set; }
            public bool residesInHousehold { get; set; }
            public string stateContactId { get; set; }
            public List<Phone> phones { get; set; }
            public List<Email> emails { get; set; }

            public int mailingAddressId { get; set; }
            public int createdBy { get; set; }
            public string createdOn { get; set; }
            public int? modifiedBy { get; set; }
            public string modifiedOn { get; set; }
            public string objectId { get; set; }
        }

        /// <summary>
        /// personId joins to StaffUsers.personId and mailingAddressId to Address.id. emailAddresses
        /// is a single string.
        /// </summary>
        public class Teacher {
            public int id { get; set; }
            public string stateId { get; set; }
            public int personId { get; set; }
            public string firstName { get; set; }
            public string lastName { get; set; }
            public string middleName { get; set; }
            public string emailAddresses { get; set; }
            public bool active { get; set; }
            public string gender { get; set; }
            public string salutation { get; set; }
            public int mailingAddressId { get; set; }
            public int schoolId { get; set; }
            public int createdBy { get; set; }
            public string createdOn { get; set; }
            public int modifiedBy { get; set; }
            public string modifiedOn { get; set; }
            public PrimaryStaff primaryStaff { get; set; }
            public List<Phone2> phones { get; set; }
        }
        /// <summary>
        /// The Staff export reads only localId, from the primaryStaff of each teacher record.
        /// </summary>
        public class PrimaryStaff {
            public int id { get; set; }
            public string stateId { get; set; }
            public string localId { get; set; }
            public bool isActive { get; set; }
            public int schoolId { get; set; }
            public int peopleId { get; set; }
            public string emails { get; set; }
            public object people { get; set; }
            public object staffStaffTypes { get; set; }
            public DateTime? dateofHire { get; set; }
            public object exitDate { get; set; }
            public int? departmentId { get; set; }
            public string staffTypes { get; set; }
            public object staffDepartment { get; set; }
            public string integrationId { get; set; }
            public List<object> role { get; set; }
            public int primaryStaffId { get; set; }

        }
        /// <summary>
        /// meetingTimes may be null. The Section export then writes no row and getSectionDates
        /// skips the section.
        /// </summary>
        public class Section {
            public int id { get; set; }
            public int sectionNumber { get; set; }
            public string sectionCode { get; set; }
            public string courseName { get; set; }
            public string courseNumber { get; set; }
            public int schoolYearId { get; set; }
            public int schoolId { get; set; }
            public int courseId { get; set; }
            public List<MeetingTime> meetingTimes { get; set; }
            public int createdBy { get; set; }
            public string createdOn { get; set; }
            public int modifiedBy { get; set; }
            public string modifiedOn { get; set; }


        }
        /// <summary>
        /// fromPeriod and toPeriod are decimals, truncated to ints when the equivalency key is
        /// built.
        /// </summary>
        public class TimeEquivalency {
            public int id { get; set; }
            public int fromPeriodId { get; set; }
            public int toPeriodId { get; set; }
            public string equivalency { get; set; }
            public string startTime { get; set; }
            public string endTime { get; set; }
            public decimal fromPeriod { get; set; }
            public decimal toPeriod { get; set; }
        }

        /// <summary>
        /// schoolYearId drives the year filter of the Term export, and the date strings are parsed
        /// there.
        /// </summary>
        public class MarkingPeriod {
            public int id { get; set; }
            public string code { get; set; }
            public string name { get; set; }
            public int schoolId { get; set; }
            public int schoolYearId { get; set; }
            public string startDate { get; set; }
            public string endDate { get; set; }
            public int createdBy { get; set; }
            public string createdOn { get; set; }
            public int modifiedBy { get; set; }
            public string modifiedOn { get; set; }

        }
        /// <summary>
        /// Only nextPage is read: requestAll keeps requesting until it is null.
        /// </summary>
        public class PagingInfo {
            public string firstPage { get; set; }
            public string lastPage { get; set; }
            public string nextPage { get; set; }
            public int pageNo { get; set; }
            public int pageCount { get; set; }
            public int pageSize { get; set; }
            public int totalCount { get; set; }
        }
        /// <summary>
        /// A null dateExited marks an enrollment that the Schedule export writes; the dates are
        /// strings and are parsed only when no section dates exist.
        /// </summary>
        public class SectionEnrollment {
            public int id { get; set; }
            public int studentId { get; set; }
            public int sectionId { get; set; }
            public string dateEnrolled { get; set; }
            public string dateExited { get; set; }
            public int droppedReasonId { get; set; }
            public int createdBy { get; set; }
            public string createdOn { get; set; }
            public int modifiedBy { get; set; }
            public string modifiedOn { get; set; }
        }

        /// <summary>
        /// description becomes the course credits and schoolId the course's organization.
        /// </summary>
        public class Credit {
            public int id { get; set; }
            public double number { get; set; }
            public string description { get; set; }
            public int schoolId { get; set; }
        }

        public class CourseType {
            public int id { get; set; }
            public string name { get; set; }
        }

        /// <summary>
        /// The Course export reads id, displayName, description and credit.
        /// </summary>
        public class Course {
            public int id { get; set; }
            public string number { get; set; }
            public string courseCode { get; set; }
            public string displayName { get; set; }
            public string description { get; set; }
            public bool? isCore { get; set; }
            public int subjectId { get; set; }
            public Credit credit { get; set; }
            public int schoolId { get; set; }
            public int schoolYearId { get; set; }
            public int departmentId { get; set; }
            public CourseType courseType { get; set; }
            public int createdBy { get; set; }
            public string createdOn { get; set; }
            public int modifiedBy { get; set; }
            public string modifiedOn { get; set; }
            public string stateCourseNumber { get; set; }
        }

        /// <summary>
        /// number is matched as text in getSectionDates and names the Term export's semester terms,
        /// while display names the semesters in executeQuery's grade rows.
        /// </summary>
        public class Semester {
            public int id { get; set; }
            public int number { get; set; }
            public string display { get; set; }
            public string startDate { get; set; }
            public string endDate { get; set; }
            public int schoolId { get; set; }
            public int schoolYearId { get; set; }
            public int createdBy { get; set; }
            public string createdOn { get; set; }
            public int modifiedBy { get; set; }
            public string modifiedOn { get; set; }
        }

        /// <summary>
        /// weight is a decimal, written as text by the assignment exports.
        /// </summary>
        public class Category {
            public int id { get; set; }
            public int sectionId { get; set; }
            public string name { get; set; }
            public decimal weight { get; set; }
            public int dropHighest { get; set; }
            public int dropLowest { get; set; }
            public int markingPeriodId { get; set; }
            public string gradingMethod { get; set; }
            public int createdBy { get; set; }
            public string createdOn { get; set; }
            public int modifiedBy { get; set; }
            public string modifiedOn { get; set; }
        }

        /// <summary>
        /// name becomes an attendance description and code its category, and id is the key of the
        /// reason maps.
        /// </summary>
        public class AttendanceReason {
            public int id { get; set; }
            public string code { get; set; }
            public string name { get; set; }
            public bool isExcused { get; set; }
            public bool isDailyPresent { get; set; }
            public bool isVisible { get; set; }
            public int sortId { get; set; }
            public bool isHealthAlert { get; set; }
            public int createdBy { get; set; }
            public string createdOn { get; set; }
            public int modifiedBy { get; set; }
            public string modifiedOn { get; set; }
        }

        public class Salutation {
            public int id { get; set; }
            public string name { get; set; }
            public string codeDesc { get; set; }
        }

        /// <summary>
        /// codeDesc is compared with Male and Female in the second pass of the Staff export.
        /// </summary>
        public class Gender {
            public int id { get; set; }
            public string name { get; set; }
            public string codeDesc { get; set; }
        }

        public class EmailType {
            public int id { get; set; }
            public string name { get; set; }
            public string codeDesc { get; set; }
        }

        public class PeopleEmail {
            public int id { get; set; }
            public int peopleId { get; set; }
            public EmailType emailType { get; set; }
            public string email { get; set; }
        }

        /// <summary>
        /// mailingAddress is typed object, so Json.NET keeps it as a JObject, and the Staff export
        /// reads its id field.
        /// </summary>
        public class People {
            public int id { get; set; }
            public Salutation salutation { get; set; }
            public string firstName { get; set; }
            public string lastName { get; set; }
            public string middleName { get; set; }
            public object suffix { get; set; }
            public Gender gender { get; set; }
            public object isDeceased { get; set; }
            public object mailingAddress { get; set; }
            public List<PeopleEmail> peopleEmail { get; set; }
            public List<PeoplePhone> peoplePhone { get; set; }
        }

        public class PeoplePhone {
            public int id { get; set; }
            public StaffPhone phone { get; set; }
            public int phonePriority { get; set; }
        }

        /// <summary>
        /// A record is processed once for each entry in staffStaffTypes. stateId, localId and
        /// peopleId feed the staff ids.
        /// </summary>
        public class Staff {
            public int id { get; set; }
            public string stateId { get; set; }
            public string localId { get; set; }
            public bool isActive { get; set; }
            public int schoolId { get; set; }
            public int peopleId { get; set; }
            public string emails { get; set; }
            public People people { get; set; }
            public List<StaffStaffType> staffStaffTypes { get; set; }
            public DateTime dateofHire { get; set; }
            public object exitDate { get; set; }
            public int departmentId { get; set; }
            public string staffTypes { get; set; }
            public object staffDepartment { get; set; }
            public string integrationId { get; set; }
            public List<Role> role { get; set; }
            public int primaryStaffId { get; set; }
        }

        public class StaffType {
            public int id { get; set; }
            public string name { get; set; }
        }

        public class StaffStaffType {
            public int id { get; set; }
            public StaffType staffType { get; set; }
        }

        public class Role {
            public string school { get; set; }
            public string role { get; set; }
        }

        /// <summary>
        /// The second pass of the Staff export prefers a non-empty integrationId over userId as the
        /// login; the teacher pass uses userId.
        /// </summary>
        public class StaffUsers {
            public int id { get; set; }
            public string firstName { get; set; }
            public string lastName { get; set; }
            public string middleName { get; set; }
            public string email { get; set; }
            public string userId { get; set; }
            public string integrationId { get; set; }
            public int personId { get; set; }
            public int schoolId { get; set; }
            public object roleUsers { get; set; }
            public string createdOn { get; set; }
            public int createdBy { get; set; }
            public int modifiedBy { get; set; }
            public string modifiedOn { get; set; }
        }

        //Bus Objects used to deserialize those responses
        public class BusType {
            /// <summary>
            /// The Bus Route export compares description with "AM" and writes it as routeType.
            /// </summary>
            public int id { get; set; }
            public string code { get; set; }
            public string description { get; set; }
        }
        public class BusRoute {
            /// <summary>
            /// route is written as busid, and id is the key of the route map.
            /// </summary>
            public int id { get; set; }
            public int schoolId { get; set; }
            public string route { get; set; }
            public string location { get; set; }
            public object busId { get; set; }
            public object note { get; set; }
        }

        public class BusRouteType {
            public int id { get; set; }
            public int busRouteId { get; set; }
            public int busTypeId { get; set; }
            public BusType busType { get; set; }
            public BusRoute busRoute { get; set; }
        }

        public class BusStop {
            /// <summary>
            /// name is filtered for the not-eligible text and written as the route description.
            /// </summary>
            public int id { get; set; }
            public string name { get; set; }
            public string busTime { get; set; }
            public int busRouteTypeId { get; set; }
            public BusRouteType busRouteType { get; set; }
        }

        public class BusRoute2 {
            public int id { get; set; }
            public int schoolId { get; set; }
            public string route { get; set; }
            public string location { get; set; }
            public object busId { get; set; }
            public object note { get; set; }
        }

        public class BusType2 {
            public int id { get; set; }
            public string code { get; set; }
            public string description { get; set; }
        }

        /// <summary>
        /// The Bus Route export reads addressLine1, cityName, stateAbbr and zip from this nested
        /// address.
        /// </summary>
        public class PhysicalAddress {
            public int id { get; set; }
            public object poBox { get; set; }
            public string addressLine1 { get; set; }
            public string addressLine2 { get; set; }
            public string cityName { get; set; }
            public string stateAbbr { get; set; }
            public string zip { get; set; }
            public string zipPlus { get; set; }
            public string street { get; set; }
            public string city { get; set; }
            public string state { get; set; }
            public object country { get; set; }
            public string createdOn { get; set; }
            public int modifiedBy { get; set; }
            public string modifiedOn { get; set; }
            public int? createdBy { get; set; }
        }

        public class MailingAddress {
            public int id { get; set; }
            public object poBox { get; set; }
            public string addressLine1 { get; set; }
            public string addressLine2 { get; set; }
            public string cityName { get; set; }
            public string stateAbbr { get; set; }
            public string zip { get; set; }
            public string zipPlus { get; set; }
            public object street { get; set; }
            public object city { get; set; }
            public object state { get; set; }
            public object country { get; set; }
            public string createdOn { get; set; }
            public int modifiedBy { get; set; }
            public string modifiedOn { get; set; }
            public int? createdBy { get; set; }
        }

        public class Household {
            public int id { get; set; }
            public string surname { get; set; }
            public string registrationDate { get; set; }
            public int numberAdults { get; set; }
            public int numberSeniors { get; set; }
            public bool isInactive { get; set; }
            public PhysicalAddress physicalAddress { get; set; }
            public MailingAddress mailingAddress { get; set; }
            public int createdBy { get; set; }
            public string createdOn { get; set; }
            public int modifiedBy { get; set; }
            public string modifiedOn { get; set; }
        }

        //-----------------------STUDENT BUS MODELS-------------------------//
        public class StudentBu {
            /// <summary>
            /// studentId is the internal id used for the school lookup. busStop and student are
            /// read without null checks in the Bus Route export.
            /// </summary>
            public int id { get; set; }
            public int studentId { get; set; }
            public int busTypeId { get; set; }
            public int busRouteId { get; set; }
            public object altBusRouteId { get; set; }
            public int busStopId { get; set; }
            public object altBusStopId { get; set; }
            public bool monday { get; set; }
            public bool tuesday { get; set; }
            public bool wednesday { get; set; }
            public bool thursday { get; set; }
            public bool friday { get; set; }
            public object note { get; set; }
            public object startDate { get; set; }
            public object endDate { get; set; }
            public BusStop busStop { get; set; }
            public object altBusStop { get; set; }
            public BusRoute2 busRoute { get; set; }
            public object altBusRoute { get; set; }
            public BusType2 busType { get; set; }
            public Student student { get; set; }
        }


        public class StudentContact {
            /// <summary>
            /// id is the link id written as parentid, contactId joins to ContactUsers, and
            /// studentId to the student's internal id.
            /// </summary>
            public int id { get; set; }
            public int contactId { get; set; }
            public int studentId { get; set; }
            public string relationship { get; set; }
            public bool? isCustodial { get; set; }
            public bool? isCorrespondence { get; set; }
            public bool? isPickupPermitted { get; set; }
            public bool? isRestrictedAccess { get; set; }
            public string alert { get; set; }
            public string alertExpirationDate { get; set; }
            public int? priority { get; set; }
            public string email { get; set; }
            public Contact contact { get; set; }
            public int createdBy { get; set; }
            public string createdOn { get; set; }
            public int? modifiedBy { get; set; }
            public string modifiedOn { get; set; }
        }


        public class Counselor {
            /// <summary>
            /// Only firstName and lastName are read, to build the "lastName, firstName" text.
            /// </summary>
            public int id { get; set; }
            public string stateId { get; set; }
            public int personId { get; set; }
            public string firstName { get; set; }
            public string lastName { get; set; }
            public string middleName { get; set; }
            public string suffix { get; set; }
            public string gender { get; set; }
            public string salutation { get; set; }
            public int mailingAddressId { get; set; }
            public int schoolId { get; set; }
            public int createdBy { get; set; }
            public string createdOn { get; set; }
            public int modifiedBy { get; set; }
            public string modifiedOn { get; set; }
            public string email { get; set; }
            public string alternativeEmail { get; set; }
        }

        public class Advisor {
            /// <summary>
            /// Only firstName and lastName are read, to build the "lastName, firstName" text.
            /// </summary>
            public int id { get; set; }
            public int personId { get; set; }
            public string firstName { get; set; }
            public string lastName { get; set; }
            public string middleName { get; set; }
            public object suffix { get; set; }
            public string gender { get; set; }
            public string salutation { get; set; }
            public int mailingAddressId { get; set; }
            public int schoolId { get; set; }
            public int createdBy { get; set; }
            public DateTime createdOn { get; set; }
            public int modifiedBy { get; set; }
            public DateTime modifiedOn { get; set; }
            public string email { get; set; }
            public string alternativeEmail { get; set; }
        }

        public class PeriodAttendanceList {
            /// <summary>
            /// attendanceReasonId is nullable here, unlike in DailyAttendance, and meetingTime
            /// supplies the section id.
            /// </summary>
            public int id { get; set; }
            public string date { get; set; }
            public int studentId { get; set; }
            public int meetingTimeId { get; set; }
            public MeetingTime meetingTime { get; set; }
            public int? attendanceReasonId { get; set; }
            public AttendanceReason attendanceReason { get; set; }
            public string attendanceStatus { get; set; }
            public string excusedStatus { get; set; }
            public bool isEarlyDismissal { get; set; }
            public int? earlyDismissalAttendanceReasonId { get; set; }
            public int minutesLate { get; set; }
            public int minutesEarly { get; set; }
            public int minutesMissed { get; set; }
            public int actualMinutes { get; set; }
            public int? potentialMinutes { get; set; }
            public string tardyTime { get; set; }
            public string dismissedTime { get; set; }
            public string comment { get; set; }
            public bool isLocked { get; set; }
            public bool isRemote { get; set; }
            public bool verified { get; set; }
            public int createdBy { get; set; }
            public string createdOn { get; set; }
            public int modifiedBy { get; set; }
            public string modifiedOn { get; set; }
        }

        public class Assessment {
            /// <summary>
            /// id, name and maximumPoints feed the Assessments export.
            /// </summary>
            public int id { get; set; }
            public string name { get; set; }
            public string code { get; set; }
            public int maximumPoints { get; set; }
            public int createdBy { get; set; }
            public string createdOn { get; set; }
            public int modifiedBy { get; set; }
            public string modifiedOn { get; set; }
        }
        public class Language {
            public int id { get; set; }
            public string name { get; set; }
            public string shortName { get; set; }
        }
        public class HouseholdList {
            /// <summary>
            /// language supplies a parent's preferred language, and translationNeeded the
            /// translationneeded extra.
            /// </summary>
            public int id { get; set; }
            public string surname { get; set; }
            public DateTime registrationDate { get; set; }
            public int numberAdults { get; set; }
            public int numberSeniors { get; set; }
            public int languageId { get; set; }
            public int physicalAddressId { get; set; }
            public int mailingAddressId { get; set; }
            public int phoneId { get; set; }
            public bool isInactive { get; set; }
            public Language language { get; set; }
            public bool translationNeeded { get; set; }
            public int createdBy { get; set; }
            public DateTime createdOn { get; set; }
            public int modifiedBy { get; set; }
            public DateTime modifiedOn { get; set; }
        }

        public class RootObject {
            /// <summary>
            /// Every page of every endpoint is read into this one shape: the list the JSON names
            /// fills its property, and the others stay null. requestAll adds the items of each
            /// non-null list, so a new endpoint needs a property named after its JSON list that
            /// holds a class type, and pagingInfo must stay the only property that is not a list.
            /// </summary>
            public List<MarkingPeriodMark> markingPeriodMarks { get; set; }
            public List<AttendanceReason> attendanceReasons { get; set; }
            public List<DailyAttendance> dailyAttendanceList { get; set; }
            public List<PeriodAttendance> periodAttendance { get; set; }
            public List<PeriodAttendanceList> periodAttendanceList { get; set; }
            public List<Category> categories { get; set; }
            public List<Assignment> assignments { get; set; }
            public List<AssignmentMark> assignmentMarks { get; set; }
            public List<SectionEnrollment> sectionEnrollments { get; set; }
            public List<Semester> semesters { get; set; }
            public List<MarkingPeriod> markingPeriods { get; set; }
            public List<TimeEquivalency> timeEquivalencyList { get; set; }
            public List<HouseholdList> householdList { get; set; }
            public List<School> schools { get; set; }
            public List<Contact> studentContact { get; set; }
            public List<StudentUsers> studentUsers { get; set; }
            public List<StaffUsers> users { get; set; }
            public List<ContactUsers> contactUsers { get; set; }
            public List<Section> sections { get; set; }
            public List<Address> addresses { get; set; }
            public List<Teacher> teachers { get; set; }
            public List<Staff> staffs { get; set; }
            public List<Contact> contacts { get; set; }
            public List<Student> students { get; set; }
            public List<Course> courses { get; set; }
            public List<SchoolYear> schoolYears { get; set; }
            public List<StudentBu> studentBus { get; set; }
            public List<BusRoute> busRoute { get; set; }
            public List<StudentContact> studentContacts { get; set; }
            public List<Assessment> assessments { get; set; }
            public List<Counselor> counselors { get; set; }
            public List<Advisor> advisors { get; set; }
            /// <summary>
            /// Read by requestAll to find the next page and skipped when items are collected.
            /// </summary>
            public PagingInfo pagingInfo { get; set; }
        }
    }
}
