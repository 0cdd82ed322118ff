using DataLinkSharedClasses;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace DataLinkSharedClasses
{
/// <summary>
/// Implementation of QueryExecuter for Infinite Campus
/// </summary>
    public class InformationNowQueryExecuter : QueryExecuter
    {
        /// <summary>
        /// Shared with every generator created in executeQuery, so all requests in a run use the
        /// same base URL. Its requestUrlsToRun queue is filled by a case and drained by the next
        /// sendRequests call.
        /// </summary>
        protected RequestSender sender;

        /// <summary>
        /// Holds the access token from the constructor, or the text "No token recieved" when the
        /// token reply had no access_token. testConnection compares against that exact text, so
        /// both places must keep the same spelling.
        /// </summary>
        private string token;
        /// <summary>
        /// Static, so it is shared by every instance and every thread. APIRequest reads it when it
        /// is built and GetNewToken writes to it, so a token fetched through one request is used by
        /// all requests built later, including those of other executer instances.
        /// </summary>
        public static string newToken;

        /// <summary>
        /// Static credentials kept so that APIRequest.GetNewToken can ask for a token without a
        /// reference to this instance. Each new executer overwrites them for all instances.
        /// </summary>
        public static string userName { get; set; }
        public static string passWord { get; set; }

        /// <summary>
        /// Steps run in order: store the static credentials, build the RequestSender, then fetch a
        /// token. Construction waits on OAuth.getOauth2Token before it returns.
        /// </summary>
        public InformationNowQueryExecuter(string uri, string un, string pw)
        {
            // Trailing slashes are removed so that "/token" can be appended without a double
            // slash. A base ending in "api/" becomes one ending in "api", and the token URL then
            // ends in "api/token". RequestSender gets the untrimmed uri and trims it the same way
            // itself.
            string url = uri.TrimEnd(new char[] { '/' });

            userName = un;
            passWord = pw;

            sender = new RequestSender(un, pw, uri);

            string tokenString = OAuth.getOauth2Token(url + "/token", un, pw, "ApplicationKey=YOUR_APPLICATION_KEY");
            // The token reply is read as a flat map from string to string, and only its
            // access_token entry is used.
            Dictionary<string, string> tokenAndTime = JsonConvert.DeserializeObject<Dictionary<string, string>>(tokenString);
            tokenAndTime.TryGetValue("access_token", out token);
            // newToken is set before the null check below. When no access_token came back,
            // newToken is therefore null while token holds the sentinel text.
            newToken = token;
            if (token == null)
            {
                token = "No token recieved";
            }

        }

        /// <summary>
        /// Sends no request of its own. It only reports whether the constructor got a token, by
        /// checking for the sentinel text set there.
        /// </summary>
        public override void testConnection()
        {
            if (token == "No token recieved")
                log.writeLog("Error: Didn't recieve token. Check client Id, client secret, and URL", false);
            else
                log.writeLog("Connection is working", false);
        }

        /// <summary>
        /// Sends one request per academic session and merges the periods into one map keyed by
        /// period Id. If two sessions return the same Id, the one read later replaces the earlier.
        /// The courses and period attendance cases use the map to turn a PeriodId into its Name.
        /// </summary>
        private Dictionary<int, Period> getPeriodDict(Dictionary<int, AcademicSession> academicSessions)
        {
            Dictionary<int, Period> periodDict = new Dictionary<int, Period>();
            foreach (int session in academicSessions.Keys)
            {
                var curPeriods = (List<Period>)sender.sendRequest<List<Period>>("/" + session + "/periods");
                foreach (Period p in curPeriods)
                {
                    periodDict[p.Id] = p;
                }
            }
            return periodDict;
        }

        //i.e. - the most current year
        private Dictionary<int, AcademicSession> getCurrentAcademicSessions(int year)
        {
            Dictionary<int, AcademicSession> academicSessions = new Dictionary<int, AcademicSession>();
            // Downloads every academic session and keeps only those whose AcadYear equals year,
            // keyed by session Id. With no match the map is empty, and every case that loops over
            // its keys then sends no per-session requests. Most cases use these keys to build
            // request paths and to map a session to its SchoolId.
            List<AcademicSession> acadSess = (List<AcademicSession>)sender.sendRequest<List<AcademicSession>>("/acadsessions");
            foreach (AcademicSession session in acadSess)
            {
                if (session.AcadYear == year)
                    academicSessions[session.Id] = session;
            }

            return academicSessions;
        }

        /// <summary>
        /// Takes school Ids as strings and sends one request per school. The alpha grades are
        /// merged into one map by Id, and later duplicates overwrite earlier ones.
        /// </summary>
        private Dictionary<int, AlphaGrades> getAlphaGrades(List<string> organizations)
        {
            Dictionary<int, AlphaGrades> alphaGrades = new Dictionary<int, AlphaGrades>();
            foreach (string org in organizations)
            {
                var grades = (List<AlphaGrades>)sender.sendRequest<List<AlphaGrades>>("/schools/" + org + "/AlphaGrades");
                foreach (AlphaGrades grade in grades)
                {
                    alphaGrades[grade.Id] = grade;
                }
            }
            return alphaGrades;
        }

        /// <summary>
        /// Sends one request per session for its graded items and merges them by item Id. The
        /// Grades case uses this map to find each grade's GradingPeriodId.
        /// </summary>
        private Dictionary<int, GradedItem> getGradedItems(Dictionary<int, AcademicSession> academicSessions)
        {
            Dictionary<int, GradedItem> gradedItems = new Dictionary<int, GradedItem>();
            foreach (int session in academicSessions.Keys)
            {
                var gis = (List<GradedItem>)sender.sendRequest<List<GradedItem>>("/" + session.ToString() + "/gradeditems");
                foreach (GradedItem gi in gis)
                {
                    gradedItems[gi.Id] = gi;
                }
            }
            return gradedItems;
        }

        /// <summary>
        /// The map is keyed by double although GradingPeriods.Id is an int. The int Id is widened
        /// when stored, and int lookups such as the one in the Grades case are widened the same
        /// way, so 5 and 5.0 match.
        /// </summary>
        private Dictionary<double, GradingPeriods> getGradingPeriods(Dictionary<int, AcademicSession> academicSessions)
        {
            Dictionary<double, GradingPeriods> gradingPeriods = new Dictionary<double, GradingPeriods>();
            foreach (int session in academicSessions.Keys)
            {
                var gps = (List<GradingPeriods>)sender.sendRequest<List<GradingPeriods>>("/" + session.ToString() + "/gradingperiods");
                foreach (GradingPeriods gp in gps)
                {
                    gradingPeriods[gp.Id] = gp;
                }
            }
            return gradingPeriods;
        }

        /// <summary>
        /// Sends a single request and indexes the reasons by Id. The attendance cases look up each
        /// absence's AbsenceReasonId in this map with the indexer, which throws for an Id the
        /// request did not return.
        /// </summary>
        private Dictionary<int, AbsenceReasons> getAbsenceReasons()
        {
            var reasons = (List<AbsenceReasons>)sender.sendRequest<List<AbsenceReasons>>("/absenceReasons");
            Dictionary<int, AbsenceReasons> absenceReasonDict = new Dictionary<int, AbsenceReasons>();
            foreach (AbsenceReasons r in reasons)
            {
                absenceReasonDict[r.Id] = r;
            }

            return absenceReasonDict;
        }

        /// <summary>
        /// This is an iterator (yield return), so no work is done until the caller starts
        /// enumerating. It then yields exactly one item: the whole List&lt;object&gt; built by the
        /// chosen case. sisC selects object output (Person, CourseSection or Membership) where a
        /// case supports it. With sisC false, most cases add a header row of column names and then
        /// one object array per data row.
        /// </summary>
        public override IEnumerable<object> executeQuery(string query, bool sisC = false)
        {
            // The query is a JSON object of string values. type picks the case below, and
            // studentID is read only by the Attendance case, where "all" means every student. A
            // key that is absent leaves its variable null.
            Dictionary<string, string> valuesDict = QueryExecuter.deserializeJson<Dictionary<string, string>>(query);
            string type;
            valuesDict.TryGetValue("type", out type);
            string studentID;
            valuesDict.TryGetValue("studentID", out studentID);

            //timing method
            Stopwatch watch = new Stopwatch();
            watch.Start();

            List<object> objects = new List<object>();
            int targetYear;
            // From July onward the target AcadYear is the next calendar year; before July it is
            // the current one. Month 7 of year N gives N+1, and month 6 of year N gives N.
            if (DateTime.Today.Month > 6)
            {
                targetYear = DateTime.Today.Year + 1;
            }
            else
            {
                targetYear = DateTime.Today.Year;
            }

            // Cases match exact, case-sensitive strings, so "PeriodAttendance" and
            // "periodattendance" are different. A non-null type with no case leaves objects empty,
            // and that empty list is still yielded.
            switch (type)
            {
                case "organization":
                    // Every school is fetched, but only active ones become organization records.
                    var schools = (List<School>)sender.sendRequest<List<School>>("/schools");
                    var orgs = new List<FlexObject.FlexOrganization>();
                    foreach (School s in schools)
                    {
                        FlexObject.FlexOrganization organization = new FlexObject.FlexOrganization();
                        if (s.IsActive)
                        {
                            organization.organizationid = s.SchoolNumber;
                            organization.organizationinternalID = s.Id.ToString();
                            organization.name = s.Name;
                            organization.setOrganizationType(s.Name);
                            orgs.Add(organization);
                        }

                        // objects is reassigned on every pass. Its final value therefore comes
                        // from the last school's pass, which covers every active school in orgs.
                        // With no schools the loop body never runs and objects stays empty.
                        objects = FlexObject.getFlexFile(orgs);
                    }
                    break;

                case "student":
                    // The lookup maps are built once here and passed by reference to every
                    // StudentInfoGenerator, so all threads read the same dictionaries. This case
                    // does not change them after the threads start.
                    var academicSessions = getCurrentAcademicSessions(targetYear);
                    var curStudents = (List<Student>)sender.sendRequest<List<Student>>("/students");
                    Dictionary<string, string> usersDict = new Dictionary<string, string>();
                    log.writeLog("Finished getting " + curStudents.Count() + " students", false);
                    Dictionary<int, string> gradeLevelDict = new Dictionary<int, string>();
                    Dictionary<int, string> statesDict = getStatesDict();
                    Dictionary<int, string> genderDict = getGenderDict();
                    Dictionary<int, string> orgDict = getOrgDict();

                    // Maps grade level Id to Name. StudentInfoGenerator uses it to label each
                    // enrolled session.
                    var gradeLevels = (List<GradeLevel>)sender.sendRequest<List<GradeLevel>>("/gradelevels");
                    foreach (GradeLevel gl in gradeLevels)
                    {
                        gradeLevelDict[gl.Id] = gl.Name;
                    }

                    Queue<StudentInfoGenerator> studentsToGenerate = new Queue<StudentInfoGenerator>();
                    foreach (Student s in curStudents)
                    {

                        // One request per student, sent in sequence before any thread starts. A
                        // student without a user record gets an empty Users, so the map stores a
                        // null username for that Id. The ContainsKey guard keeps the first
                        // username if a student Id appears twice.
                        Users User = (Users)sender.sendRequest<Users>("/students/" + s.Id + "/user");
                        if (!usersDict.ContainsKey(s.Id.ToString()))
                        {
                            usersDict[s.Id.ToString()] = User.Username;
                        }

                        // Each generator holds one student and the shared lookups. It fetches
                        // nothing until its method runs on a thread below.
                        StudentInfoGenerator stuGenerator = new StudentInfoGenerator(s, sender, academicSessions, gradeLevelDict, statesDict, orgDict, genderDict, usersDict);
                        studentsToGenerate.Enqueue(stuGenerator);

                    }

                    // runningReq holds generators whose thread has started and that have not been
                    // collected yet. finishedReq only grows, so Except removes every collected
                    // generator, and none is added to the output twice.
                    List<StudentInfoGenerator> runningReq = new List<StudentInfoGenerator>();
                    List<StudentInfoGenerator> finishedReq = new List<StudentInfoGenerator>();
                    bool finished = false;
                    // sisC decides which generator method the threads run and what kind of objects
                    // end up in the output.
                    if (sisC)
                    {
                        while (!finished)
                        {
                            // At most one thread is started per pass, and only while fewer than 20
                            // are running. The loop checks again at once, without waiting, until
                            // the queue is empty and every generator has been collected.
                            if (runningReq.Count < 20 && studentsToGenerate.Count != 0)
                            {
                                var curRunner = studentsToGenerate.Dequeue();
                                Thread newThread = new Thread(curRunner.generateSISCentralObjects);
                                newThread.Start();
                                runningReq.Add(curRunner);
                                // Count is read after Dequeue, so the message appears when 100,
                                // 200 and so on students remain, and once more at 0 just after the
                                // last thread starts.
                                if (studentsToGenerate.Count % 100 == 0)
                                {
                                    log.writeLog(studentsToGenerate.Count + " students left to generate.", false);
                                }
                            }

                            foreach (StudentInfoGenerator running in runningReq)
                            {
                                // Each generator sets finished as the last step on its own thread,
                                // so a generator seen as finished here already has its results
                                // filled in.
                                if (running.finished)
                                {
                                    if (running.SISCentralResult != null)
                                        objects.AddRange(running.SISCentralResult);
                                    finishedReq.Add(running);
                                }
                            }
                            runningReq = runningReq.Except(finishedReq).ToList();
                            if (runningReq.Count == 0 && studentsToGenerate.Count == 0)
                                finished = true;
                        }
                        // Leaves the switch with objects holding Person objects. The Flex path
                        // below runs only when sisC is false.
                        break;

                    }

                    List<FlexObject.FlexStudent> flexStudents = new List<FlexObject.FlexStudent>();
                    while (!finished)
                    {
                        if (runningReq.Count < 20 && studentsToGenerate.Count != 0)
                        {
                            var curRunner = studentsToGenerate.Dequeue();
                            // Same throttled loop as above, but each thread runs
                            // generateFlexResults and progress is logged every 1000 remaining
                            // students.
                            Thread newThread = new Thread(curRunner.generateFlexResults);
                            newThread.Start();
                            runningReq.Add(curRunner);
                            if (studentsToGenerate.Count % 1000 == 0)
                            {
                                log.writeLog(studentsToGenerate.Count + " students left to generate.", false);
                            }
                        }

                        foreach (StudentInfoGenerator running in runningReq)
                        {
                            if (running.finished)
                            {
                                flexStudents.AddRange(running.result);
                                finishedReq.Add(running);
                            }
                        }
                        runningReq = runningReq.Except(finishedReq).ToList();
                        if (runningReq.Count == 0 && studentsToGenerate.Count == 0)
                            finished = true;
                    }

                    // The FlexStudent rows are converted together after every generator is done.
                    // There is one row per student per enrolled current session.
                    objects = FlexObject.getFlexFile(flexStudents);
                    break;
                case "parent":
                    // The parent and contact cases share the lookups built here. Unlike the
                    // student case, they need no grade levels or usernames.
                    curStudents = (List<Student>)sender.sendRequest<List<Student>>("/students");
                    statesDict = getStatesDict();
                    orgDict = getOrgDict();
                    academicSessions = getCurrentAcademicSessions(targetYear);
                    genderDict = getGenderDict();
                    Queue<ParentInfoGenerator> parentsToGenerate = new Queue<ParentInfoGenerator>();
                    foreach (Student s in curStudents)
                    {
                        // One generator per student. A custodian linked to several students
                        // therefore appears once per student and school.
                        ParentInfoGenerator toGenerate = new ParentInfoGenerator(s, sender, academicSessions, statesDict, orgDict, genderDict);
                        parentsToGenerate.Enqueue(toGenerate);
                    }

                    List<ParentInfoGenerator> parentRunningRequests = new List<ParentInfoGenerator>();
                    List<ParentInfoGenerator> parentFinishedRequests = new List<ParentInfoGenerator>();
                    List<FlexObject.FlexParent> flexParents = new List<FlexObject.FlexParent>();
                    finished = false;
                    while (!finished)
                    {
                        // Throttled like the student loop: at most 20 threads at once and one new
                        // thread per pass. Progress is logged when the queue length is a multiple
                        // of 1000.
                        if (parentRunningRequests.Count < 20 && parentsToGenerate.Count != 0)
                        {
                            var generate = parentsToGenerate.Dequeue();
                            Thread newThread = new Thread(generate.startParentInfoRequest);
                            newThread.Start();
                            parentRunningRequests.Add(generate);
                            if (parentsToGenerate.Count % 1000 == 0)
                            {
                                log.writeLog(parentsToGenerate.Count + " parents left to generate.", false);
                            }
                        }

                        foreach (ParentInfoGenerator running in parentRunningRequests)
                        {
                            if (running.finished)
                            {
                                // The generator thread fills results before it sets finished, so
                                // results is complete when read here.
                                flexParents.AddRange(running.results);
                                parentFinishedRequests.Add(running);
                            }
                        }
                        parentRunningRequests = parentRunningRequests.Except(parentFinishedRequests).ToList();
                        if (parentRunningRequests.Count == 0 && parentsToGenerate.Count == 0)
                            finished = true;
                    }

                    objects = FlexObject.getFlexFile(flexParents);
                    break;
                case "contact":
                    // Same setup as the parent case. contactsInfoGenerator keeps the contacts that
                    // are not custodians, so the parent and contact outputs split each student's
                    // contacts between them.
                    curStudents = (List<Student>)sender.sendRequest<List<Student>>("/students");
                    statesDict = getStatesDict();
                    orgDict = getOrgDict();
                    academicSessions = getCurrentAcademicSessions(targetYear);
                    genderDict = getGenderDict();
                    Queue<contactsInfoGenerator> contactsToGenerate = new Queue<contactsInfoGenerator>();
                    foreach (Student s in curStudents)
                    {
                        contactsInfoGenerator toGenerate = new contactsInfoGenerator(s, sender, academicSessions, statesDict, orgDict, genderDict);
                        contactsToGenerate.Enqueue(toGenerate);
                    }

                    List<contactsInfoGenerator> contactsRunningRequests = new List<contactsInfoGenerator>();
                    List<contactsInfoGenerator> contactsFinishedRequests = new List<contactsInfoGenerator>();
                    List<FlexObject.FlexContact> flexContacts = new List<FlexObject.FlexContact>();
                    finished = false;
                    while (!finished)
                    {
                        // Same throttled polling loop as the parent case, with threads running
                        // startcontactsInfoRequest.
                        if (contactsRunningRequests.Count < 20 && contactsToGenerate.Count != 0)
                        {
                            var generate = contactsToGenerate.Dequeue();
                            Thread newThread = new Thread(generate.startcontactsInfoRequest);
                            newThread.Start();
                            contactsRunningRequests.Add(generate);
                            if (contactsToGenerate.Count % 1000 == 0)
                            {
                                log.writeLog(contactsToGenerate.Count + " contacts left to generate.", false);
                            }
                        }

                        foreach (contactsInfoGenerator running in contactsRunningRequests)
                        {
                            if (running.finished)
                            {
                                flexContacts.AddRange(running.results);
                                contactsFinishedRequests.Add(running);
                            }
                        }
                        contactsRunningRequests = contactsRunningRequests.Except(contactsFinishedRequests).ToList();
                        if (contactsRunningRequests.Count == 0 && contactsToGenerate.Count == 0)
                            finished = true;
                    }
                    objects = FlexObject.getFlexFile(flexContacts);
                    break;
                case "staff":
                    // Staff are built in stages: the list, then each person record in one threaded
                    // batch, then classifications and usernames one request at a time, and finally
                    // one output row per open school classification.
                    var staff = (List<Staff>)sender.sendRequest<List<Staff>>("/staff");
                    log.writeLog("Found " + staff.Count().ToString() + " Staff members", false);
                    var classificationDict = new Dictionary<int, StaffClassification>();


                    statesDict = getStatesDict();
                    genderDict = getGenderDict();
                    orgDict = getOrgDict();
                    // Classification definitions keyed by Id. They are used below to turn a staff
                    // member's PrimaryClassificationId into a title and role.
                    foreach (var classification in (List<StaffClassification>)sender.sendRequest<List<StaffClassification>>("/staffclassifications"))
                    {
                        classificationDict[classification.Id] = classification;
                    };

                    // Maps the staff Id as text to a two-item list: the Staff record first, then
                    // the person JSON text added after the batch. Later code reads values[0] and
                    // values[1] by position.
                    var finishedStaff = new Dictionary<string, List<object>>();
                    Dictionary<string, string> userDict = new Dictionary<string, string>();
                    Dictionary<string, List<StaffSchoolClassification>> schoolClassDict = new Dictionary<string, List<StaffSchoolClassification>>();
                    foreach (Staff s in staff)
                    {
                        // Queued paths are relative. sendRequests adds the base URL in front and
                        // uses the full URL as the result key.
                        sender.requestUrlsToRun.Enqueue("/import/persons/" + s.Id);
                        finishedStaff[s.Id.ToString()] = new List<object> { s };
                    }
                    log.writeLog("Starting requests for staff", false);
                    // Runs every queued person request, up to 20 at once, and returns after all
                    // have finished.
                    Dictionary<string, string> results = sender.sendRequests(false);
                    foreach (KeyValuePair<string, string> r in results)
                    {
                        // Keys are full URLs ending in the staff id, so Last() gives the same
                        // string used as the finishedStaff key above.
                        string staffID = r.Key.Split('/').Last();
                        // A null reply is stored as an empty string, which the building loop below
                        // skips.
                        finishedStaff[staffID].Add(r.Value ?? "");
                    }
                    // A staff member with no user record gets an empty Users object, whose
                    // username is null.
                    foreach (Staff st in staff)
                    {
                        // Classifications and user are fetched per staff member in sequence, two
                        // requests each. The ContainsKey guards keep the first entry if a staff Id
                        // repeats.
                        List<StaffSchoolClassification> ssc = (List<StaffSchoolClassification>)sender.sendRequest<List<StaffSchoolClassification>>("/staff/" + st.Id + "/classifications");
                        if (!schoolClassDict.ContainsKey(st.Id.ToString()))
                        {
                            schoolClassDict[st.Id.ToString()] = ssc;
                        }

                        Users User = (Users)sender.sendRequest<Users>("/staff/" + st.Id + "/user");
                        if (!userDict.ContainsKey(st.Id.ToString()))
                        {
                            userDict[st.Id.ToString()] = User.Username;
                        }
                    }

                    var flexStaff = new List<FlexObject.FlexStaff>();
                    foreach (string key in finishedStaff.Keys)
                    {
                        var values = finishedStaff[key];
                        var s = (Staff)values[0];
                        var json = (string)values[1];
                        // An empty person reply, including a null one turned into empty above,
                        // leaves that staff member out of the output.
                        if (json == "")
                            continue;
                        var p = QueryExecuter.deserializeJson<Person>(json);
                        if (!sisC)
                        {
                            string user = "";
                            // flexed.id is the person Id as text. The userDict and schoolClassDict
                            // lookups below find entries only when it equals the staff Id those
                            // maps were keyed by.
                            FlexPerson flexed = personToFlex(p, statesDict, genderDict);

                            if (userDict.ContainsKey(flexed.id))
                            {
                                userDict.TryGetValue(flexed.id, out user);
                            }
                            var classList = new List<StaffSchoolClassification>();
                            if (schoolClassDict.ContainsKey(flexed.id))
                            {
                                
                                schoolClassDict.TryGetValue(flexed.id, out classList);
                                // One FlexStaff row is made per classification. A staff member
                                // with open positions at two schools gives two rows with the same
                                // person data, and one with no open classification gives no row.
                                foreach (StaffSchoolClassification cl in classList)
                                {
                                    var teacher = new FlexObject.FlexStaff();
                                    //skip if that position has ended
                                    if (cl.EndDate != null) continue;
                                    string orgID;
                                    // orgDict maps school Id to school number. An empty school
                                    // number falls back to the numeric SchoolId as text.
                                    orgDict.TryGetValue(cl.SchoolId, out orgID);
                                    if (orgID == "") orgID = cl.SchoolId.ToString();
                                    teacher.teacherid = flexed.id;

                                    // teacherid is the person Id, while teacherinternalID is the
                                    // staff record's AltStaffNumber.
                                    teacher.teacherinternalID = s.AltStaffNumber;

                                    teacher.organizationid = orgID;
                                    teacher.webLoginID = user;
                                    teacher.firstName = flexed.firstName;
                                    teacher.lastName = flexed.lastName;
                                    teacher.middleName = flexed.middleName;
                                    if (flexed.gender == "Male") teacher.gender = FlexObject.Genders.M;
                                    else if (flexed.gender == "Female") teacher.gender = FlexObject.Genders.F;
                                    teacher.preferredLanguage1ID = flexed.language;
                                    teacher.address1 = flexed.address1;
                                    teacher.address2 = flexed.address2;
                                    teacher.city = flexed.city;
                                    teacher.state = flexed.state;
                                    teacher.zip = flexed.zip;
                                    // teacher.phoneNumbers is the same dictionary object as
                                    // flexed.phoneNumbers, so every row for this person shares it.
                                    // The "sms" entry is set with the indexer, which replaces it
                                    // on later rows instead of throwing as Add would.
                                    teacher.phoneNumbers = flexed.phoneNumbers;
                                    teacher.phoneNumbers["sms"] = flexed.smsNumbers;
                                    teacher.emailAddresses["primary"] = flexed.emailAddresses;
                                    
                                    // personToFlex copies DateOfBirth as it is, so birthDate may
                                    // be null. This check lets null through; TryParse then fails
                                    // and leaves DateTime.MinValue, the same as for any text it
                                    // cannot parse.
                                    if (flexed.birthDate != "")
                                    {
                                        DateTime dt;
                                        DateTime.TryParse(flexed.birthDate, out dt);
                                        teacher.birthDate = dt;
                                    }

                                    // The role id starts at "10" with an empty title, and a
                                    // nonzero primary classification can change both. The name
                                    // tests run in order and stop at the first match: IsInstructor
                                    // or "teacher" gives "8", then "principal" gives "6", "admin"
                                    // gives "4" and "super" gives "5". So "Super Admin" becomes
                                    // "4" and "Superintendent" becomes "5".
                                    teacher.roleid = "10";
                                    teacher.title = "";
                                    if (s.PrimaryClassificationId != 0)
                                    {
                                        // The indexer throws if PrimaryClassificationId is not
                                        // among the classifications fetched above. Zero is
                                        // treated as no classification.
                                        var sc = classificationDict[s.PrimaryClassificationId];
                                        teacher.title = sc.Name;
                                        if (sc.IsInstructor || sc.Name.ToLower().Contains("teacher"))
                                            teacher.roleid = "8";
                                        else if (sc.Name.ToLower().Contains("principal"))
                                            teacher.roleid = "6";
                                        else if (sc.Name.ToLower().Contains("admin"))
                                            teacher.roleid = "4";
                                        else if (sc.Name.ToLower().Contains("super"))
                                            teacher.roleid = "5";
                                    }

                                    flexStaff.Add(teacher);
                                }

                            }
                        }
                        else
                        {
                            // For sisC, the primary school Id and StaffNumber become the sourced
                            // Id. No classification filter applies here, so each staff member with
                            // a person record gives one Person.
                            objects.Add(INowPersonToSisCentralPerson(p, "staff", s.PrimarySchoolId.ToString(), s.StaffNumber, genderDict, statesDict, null));
                        }
                    }

                    // objects already holds the Person objects, so the Flex conversion is skipped.
                    if (sisC)
                        break;

                    objects = FlexObject.getFlexFile(flexStaff);
                    break;
                case "courses":
                    // Before building output, collects the current sessions' sections, the rooms
                    // of every school in orgDict and all courses. Rooms and courses are then
                    // looked up by Id.
                    academicSessions = getCurrentAcademicSessions(targetYear);
                    orgDict = getOrgDict();
                    var periodDict = getPeriodDict(academicSessions);
                    var sectionTerms = new List<SectionTerm>();
                    var sectionSchedules = new List<SectionSchedule>();

                    var sections = new List<Section>();
                    foreach (int acadSessionID in academicSessions.Keys)
                    {
                        // Sections are requested one session at a time, not as a batch.
                        sections.AddRange((List<Section>)sender.sendRequest<List<Section>>("/" + acadSessionID + "/sections"));
                    }
                    var roomDict = new Dictionary<int, string>();
                    foreach (int org in orgDict.Keys)
                    {
                        foreach (Room room in (List<Room>)sender.sendRequest<List<Room>>("/schools/" + org + "/rooms"))
                        {
                            // Maps room Id to RoomNumber. A section whose RoomId is not in this
                            // map gets a null room.
                            roomDict[room.Id] = room.RoomNumber;
                        }
                    }
                    var courses = new Dictionary<int, Course>();
                    foreach (Course course in (List<Course>)sender.sendRequest<List<Course>>("/courses"))
                    {
                        courses[course.Id] = course;
                    }

                    if (!sisC)
                    {
                        // Header row. Each data row below is an object array with the same column
                        // order.
                        objects.Add(new object[] { "organizationid", "courseid", "coursename", "sectionid", "period", "number", "teacherinternalID", "room", "termid" });
                        foreach (Section section in sections)
                        {
                            var periods = new HashSet<int>();
                            // Each section runs its own two-request batch, so sections are handled
                            // one after another with two threads each. Both replies come back in
                            // one dictionary and are told apart by "schedules" or "terms" in the
                            // URL key.
                            sender.requestUrlsToRun.Enqueue("/" + section.AcadSessionId + "/sections/" + section.Id + "/schedules");
                            sender.requestUrlsToRun.Enqueue("/" + section.AcadSessionId + "/sections/" + section.Id + "/terms");
                            var resultsDict = sender.sendRequests(false);
                            foreach (KeyValuePair<string, string> r in resultsDict)
                            {
                                if (r.Key.Contains("schedules") && r.Value != "")
                                {
                                    // A section can meet in the same period on several day types.
                                    // The HashSet keeps each PeriodId once.
                                    sectionSchedules = QueryExecuter.deserializeJson<List<SectionSchedule>>(r.Value);
                                    foreach (SectionSchedule ss in sectionSchedules)
                                        periods.Add(ss.PeriodId);
                                }
                                else if (r.Key.Contains("terms") && r.Value != "")
                                {
                                    sectionTerms = QueryExecuter.deserializeJson<List<SectionTerm>>(r.Value);
                                }
                            }
                            // The section's session gives the school Id, and orgDict turns that
                            // into the school number. Both lookups use the indexer and throw if an
                            // Id is missing.
                            string orgID = orgDict[academicSessions[section.AcadSessionId].SchoolId];

                            // A section whose course is not in the course list gets an empty
                            // Course, so its coursename is null.
                            var course = new Course();
                            if (courses.ContainsKey(section.CourseId))
                            {
                                course = courses[section.CourseId];
                            }
                            string room;
                            roomDict.TryGetValue(section.RoomId, out room);
                            // One row per distinct period and term. A section in periods 2 and 5
                            // over two terms gives four rows, and a section with no scheduled
                            // period gives none.
                            foreach (int periodID in periods)
                            {
                                foreach (SectionTerm st in sectionTerms)
                                {
                                    objects.Add(new object[] { orgID,
                                    section.CourseId,
                                    course.FullName,
                                    section.Id,
                                    periodDict[periodID].Name,
                                    section.SectionNumber,
                                    section.PrimaryTeacherId,
                                    room,
                                    st.TermId});
                                }
                            }
                        }
                        // Ends the case for sisC false. The CourseSection objects below are built
                        // only for sisC.
                        break;
                    }

                    // One CourseSection per section, with no schedule or term requests. The course
                    // lookup here uses the indexer, so every section's CourseId must be in the
                    // course list.
                    foreach (Section section in sections)
                    {
                        var cs = new CourseSection();
                        Course course = courses[section.CourseId];
                        var acad = academicSessions[section.AcadSessionId];
                        string orgID = orgDict[academicSessions[section.AcadSessionId].SchoolId];
                        string room;
                        roomDict.TryGetValue(section.RoomId, out room);
                        cs.sourcedId.sourcedId = section.Id.ToString();
                        cs.sourcedId.refAgentInstanceId = orgID;
                        cs.title = course.FullName;
                        cs.label = course.CourseNumber;
                        cs.location = room;
                        // The time frame is the whole academic session, using its StartDate and
                        // EndDate strings as given.
                        cs.timeFrame[0].begin = acad.StartDate;
                        cs.timeFrame[0].end = acad.EndDate;
                        objects.Add(cs);
                    }
                    break;
                case "schedule":
                    // One request per current session for its student schedules, all sent as one
                    // batch. Results are keyed by full URL, and the session Id is recovered from
                    // the key.
                    academicSessions = getCurrentAcademicSessions(targetYear);
                    orgDict = getOrgDict();
                    foreach (int academicSessionID in academicSessions.Keys)
                    {
                        sender.requestUrlsToRun.Enqueue("/" + academicSessionID + "/students/schedule");
                    }
                    log.writeLog("Requesting student schedules", false);
                    results = sender.sendRequests(false);

                    if (!sisC)
                    {
                        objects.Add(new object[] { "organizationid", "studentinternalID", "sectionid", "startDate", "endDate" });
                        foreach (KeyValuePair<string, string> r in results)
                        {
                            string startDate = "";
                            string endDate = "";
                            AcademicSession curSession = new AcademicSession();
                            // Splitting the full URL on '/' puts the scheme, an empty piece, the
                            // host and one base path segment at indexes 0 to 3, so index 4 is the
                            // session Id. This holds only when the base URL has exactly one path
                            // segment after the host. The other cases that read index 4 or 5 rely
                            // on the same layout.
                            string academicSessionID = r.Key.Split('/')[4];
                            string orgID = orgDict[academicSessions[Convert.ToInt32(academicSessionID)].SchoolId];
                            if (academicSessions.ContainsKey(Convert.ToInt32(academicSessionID)))
                            {
                                academicSessions.TryGetValue(Convert.ToInt32(academicSessionID), out curSession);
                                startDate = curSession.StartDate;
                                endDate = curSession.EndDate;
                            }
                            // A null reply for a session adds no rows.
                            if (r.Value != null)
                            {

                                List<StudentSchedule> schedules = QueryExecuter.deserializeJson<List<StudentSchedule>>(r.Value);

                                // Only schedules marked IsEnrolled become rows, and each row
                                // carries its session's start and end dates.
                                foreach (StudentSchedule schedule in schedules)
                                    if (schedule.IsEnrolled)
                                    {
                                        objects.Add(new object[] { orgID, schedule.StudentId, schedule.SectionId, startDate, endDate });
                                    }
                            }
                        }
                        break;
                    }

                    // Caches StudentId to StudentNumber, so each distinct student is fetched once,
                    // one request at a time, however many sections they are in.
                    var studentIdDict = new Dictionary<int, string>();
                    Membership member;
                    foreach (KeyValuePair<string, string> r in results)
                    {
                        string academicSessionID = r.Key.Split('/')[4];

                        string orgID = orgDict[academicSessions[Convert.ToInt32(academicSessionID)].SchoolId];
                        if (r.Value != null)
                        {
                            foreach (StudentSchedule schedule in QueryExecuter.deserializeJson<List<StudentSchedule>>(r.Value))
                            {

                                if (!studentIdDict.Keys.Contains(schedule.StudentId))
                                {
                                    Student s = (Student)sender.sendRequest<Student>("/students/" + schedule.StudentId);
                                    studentIdDict[schedule.StudentId] = s.StudentNumber;
                                }
                                // Each schedule entry, enrolled or not, becomes a learner
                                // membership of its section for the whole session, with status
                                // "Active".
                                member = new Membership();
                                member.membershipType = "CourseSection";
                                member.member.role[0].roleType = "learner";
                                member.member.personSourcedId.sourcedId = studentIdDict[schedule.StudentId];
                                member.member.personSourcedId.refAgentInstanceId = orgID;
                                member.member.role[0].timeFrame.begin = academicSessions[Convert.ToInt32(academicSessionID)].StartDate;
                                member.member.role[0].timeFrame.end = academicSessions[Convert.ToInt32(academicSessionID)].EndDate;
                                member.collectionSourcedId.sourcedId = schedule.SectionId.ToString();
                                member.collectionSourcedId.refAgentInstanceId = orgID;
                                member.member.role[0].status = "Active";
                                objects.Add(member);
                            }
                        }
                    }
                    sections = new List<Section>();
                    foreach (int acadSessionId in academicSessions.Keys)
                    {
                        // Second batch: the sections of every current session, turned into
                        // instructor memberships.
                        sender.requestUrlsToRun.Enqueue("/" + acadSessionId + "/sections");
                    }
                    results = sender.sendRequests(false);
                    foreach (KeyValuePair<string, string> r in results)
                    {
                        string academicSessionID = r.Key.Split('/')[4];

                        string orgID = orgDict[academicSessions[Convert.ToInt32(academicSessionID)].SchoolId];
                        if (r.Value != null)
                        {
                            foreach (Section section in QueryExecuter.deserializeJson<List<Section>>(r.Value))
                            {
                                member = new Membership();
                                member.membershipType = "CourseSection";
                                member.member.role[0].roleType = "instructor";
                                // The instructor is named by PrimaryTeacherId as text, with the
                                // section's school number as the agent instance.
                                member.member.personSourcedId.sourcedId = section.PrimaryTeacherId.ToString();
                                member.member.personSourcedId.refAgentInstanceId = orgID;
                                member.member.role[0].timeFrame.begin = academicSessions[Convert.ToInt32(academicSessionID)].StartDate;
                                member.member.role[0].timeFrame.end = academicSessions[Convert.ToInt32(academicSessionID)].EndDate;
                                member.collectionSourcedId.sourcedId = section.Id.ToString();
                                member.collectionSourcedId.refAgentInstanceId = orgID;
                                member.member.role[0].status = "Active";
                                objects.Add(member);
                            }
                        }
                    }
                    break;
                case "PeriodAttendance":
                    orgDict = getOrgDict();
                    academicSessions = getCurrentAcademicSessions(targetYear);
                    periodDict = getPeriodDict(academicSessions);
                    // Builds the absence reason map inline, the same way getAbsenceReasons does.
                    var absReasons = (List<AbsenceReasons>)sender.sendRequest<List<AbsenceReasons>>("/absenceReasons");
                    var absenceReasonDict = new Dictionary<int, AbsenceReasons>();
                    foreach (AbsenceReasons ar in absReasons)
                    {
                        absenceReasonDict[ar.Id] = ar;
                    }
                    // Reads the period absences for today's date only, formatted as yyyy-MM-dd in
                    // the path.
                    var attendance = (List<Absences>)sender.sendRequest<List<Absences>>("/students/periodAbsences/" + DateTime.Today.ToString("yyyy-MM-dd"));

                    // For sisC no output is built, so the yielded list is empty.
                    if (sisC)
                        break;

                    objects.Add(new object[] { "organizationid", "studentinternalID", "sectionid", "date", "category", "description", "isExcused", "note", "period" });
                    foreach (Absences a in attendance)
                    {
                        // Reason, school and period lookups all use indexers. Each absence must
                        // refer to a known reason, a current session and a known period.
                        var absenceType = absenceReasonDict[a.AbsenceReasonId];
                        objects.Add(new object[] { orgDict[academicSessions[a.AcadSessionId].SchoolId],
                            a.StudentId, a.SectionId, a.Date,
                            absenceType.Code, absenceType.Name,
                            a.IsExcused,
                            a.Note,
                            periodDict[a.PeriodId].Name });
                    }
                    break;
                case "DailyAttendance":
                    orgDict = getOrgDict();
                    academicSessions = getCurrentAcademicSessions(targetYear);
                    absenceReasonDict = getAbsenceReasons();
                    // Same as the period case, but for daily absences and without a period map.
                    attendance = (List<Absences>)sender.sendRequest<List<Absences>>("/students/dailyAbsences/" + DateTime.Today.ToString("yyyy-MM-dd"));

                    if (sisC)
                        break;

                    objects.Add(new object[] { "organizationid", "studentinternalID", "", "date", "category", "description", "isExcused", "note", "" });
                    foreach (Absences a in attendance)
                    {
                        var absenceType = absenceReasonDict[a.AbsenceReasonId];
                        // Daily absences have no section, so that column holds an empty string.
                        objects.Add(new object[] { orgDict[academicSessions[a.AcadSessionId].SchoolId],
                            a.StudentId, "", a.Date,
                            absenceType.Code, absenceType.Name,
                            a.IsExcused,
                            a.Note });
                    }
                    break;
                case "Groups":
                    orgDict = getOrgDict();
                    academicSessions = getCurrentAcademicSessions(targetYear);
                    objects.Add(new object[] { "organizationid", "studentid", "groupid", "groupname" });
                    // Maps the student Id as text to StateIdNumber, keeping the first record for
                    // an Id. Students missing from this map get an empty studentid in their rows.
                    var idDict = new Dictionary<string, string>();
                    var currStudents = (List<Student>)sender.sendRequest<List<Student>>("/students");
                    
                    foreach (Student s in currStudents)
                    {
                        if (!idDict.ContainsKey(s.Id.ToString()))
                        {
                            idDict[s.Id.ToString()] = s.StateIdNumber;
                        }
                    }

                    foreach(int acadSessionId in academicSessions.Keys)
                    {
                        // Enqueued and sent one session at a time, so each sendRequests call
                        // returns only that session's reply. The trailing slash after userfields
                        // adds an empty piece at the end of the key but leaves index 4 as the
                        // session Id.
                        sender.requestUrlsToRun.Enqueue("/" + acadSessionId.ToString() + "/Students/userfields/");
                        results = sender.sendRequests(false);
                        foreach (KeyValuePair<string, string> kvp in results)
                        {
                            string academicSessionID = kvp.Key.Split('/')[4];
                            string orgID = orgDict[academicSessions[Convert.ToInt32(academicSessionID)].SchoolId];
                            if (kvp.Value != null)
                            {
                                foreach (StudentUserFields suf in QueryExecuter.deserializeJson<List<StudentUserFields>>(kvp.Value))
                                {
                                    string stuNumber = "";
                                    if (idDict.ContainsKey(suf.StudentId.ToString()))
                                    {
                                        idDict.TryGetValue(suf.StudentId.ToString(), out stuNumber);
                                    }
                                    // Only user fields with a ValueId become rows, with ValueId as
                                    // groupid and Value as groupname.
                                    if (suf.ValueId != null)
                                    {
                                        objects.Add(new object[] { orgID, stuNumber, suf.ValueId, suf.Value });
                                    }
                                }
                            }
                        }
                    }
                    
                    break;
                case "Terms":
                    academicSessions = getCurrentAcademicSessions(targetYear);
                    orgDict = getOrgDict();
                    var termsList = new List<Term>();
                    var gpList = new List<GradingPeriods>();
                    var giList = new List<GradedItem>();
                    var startEndDict = new Dictionary<string, string>();
                    // Three batches in turn, each over all current sessions: terms, then grading
                    // periods, then graded items. Null or empty replies are skipped.
                    foreach (int acadSess in academicSessions.Keys)
                    {
                        sender.requestUrlsToRun.Enqueue("/" + acadSess + "/terms");
                    }
                    var resultDict = sender.sendRequests(false);
                    foreach (string r in resultDict.Values)
                    {
                        if (r != null && r != "")
                            termsList.AddRange(QueryExecuter.deserializeJson<List<Term>>(r));
                    }

                    foreach (int acadSess in academicSessions.Keys)
                    {
                        sender.requestUrlsToRun.Enqueue("/" + acadSess + "/gradingperiods");
                    }
                    var gpResultDict = sender.sendRequests(false);
                    foreach (string r in gpResultDict.Values)
                    {
                        if (r != null && r != "")
                            gpList.AddRange(QueryExecuter.deserializeJson<List<GradingPeriods>>(r));
                    }

                    foreach (int acadSess in academicSessions.Keys)
                    {
                        sender.requestUrlsToRun.Enqueue("/" + acadSess + "/gradedItems");
                    }
                    var giResultDict = sender.sendRequests(false);
                    foreach (string r in giResultDict.Values)
                    {
                        if (r != null && r != "")
                            giList.AddRange(QueryExecuter.deserializeJson<List<GradedItem>>(r));
                    }

                    string yearStart = "";
                    string yearEnd = "";
                    var gpOrgDict = new Dictionary<string, string>();
                    // Maps term Id to school number, so each grading period can be tied to a
                    // school through its TermId.
                    foreach(Term t in termsList)
                    {
                        if (!gpOrgDict.ContainsKey(t.Id.ToString()))
                        {
                            gpOrgDict[t.Id.ToString()] = orgDict[academicSessions[t.AcadSessionId].SchoolId];
                        }
                    }
                    foreach (GradingPeriods gp in gpList)
                    {
                        // A grading period whose term was not returned gets an empty school
                        // number.
                        string orgID = "";
                        if (gpOrgDict.ContainsKey(gp.TermId.ToString()))
                        {
                            gpOrgDict.TryGetValue(gp.TermId.ToString(), out orgID);
                        }
                        if (!startEndDict.ContainsKey(gp.Id.ToString()))
                        {
                            // Start, end and school number are packed as "start#end#org". An
                            // example is "8/1/2023 12:00:00 AM#10/31/2023 12:00:00 AM#012". The
                            // split below relies on none of the parts containing '#'. The dates
                            // use the current culture's DateTime.ToString format.
                            startEndDict[gp.Id.ToString()] = gp.StartDate.ToString()+"#"+gp.EndDate.ToString() + "#" + orgID;
                        }
                        if (gp.Code == "1")
                            yearStart = gp.StartDate.ToString();
                        if (gp.Code == "4")
                            yearEnd = gp.EndDate.ToString();
                    }

                    // For sisC nothing is output.
                    if (sisC)
                        break;

                    objects.Add(new object[] { "organizationid", "termid", "name", "startDate", "endDate" });

                    foreach (GradedItem gi in giList)
                    {
                        string startEndOrg = "";
                        string newStart = "";
                        string newEnd = "";
                        string orgID = "";
                        // Graded items named "YR", and items whose grading period is unknown, give
                        // no row. Every other item gives one row with its grading period's dates
                        // and school.
                        if (startEndDict.ContainsKey(gi.GradingPeriodId.ToString()) && gi.Name!="YR")
                        {
                            startEndDict.TryGetValue(gi.GradingPeriodId.ToString(), out startEndOrg);
                            // The three parts are read back by position from the packed text
                            // stored above.
                            newStart = startEndOrg.Split('#')[0];
                            newEnd = startEndOrg.Split('#')[1];
                            orgID = startEndOrg.Split('#')[2];
                            // An empty description is replaced by Name on the item itself before
                            // the row is added.
                            if (gi.Description == "")
                                gi.Description = gi.Name;
                            objects.Add(new object[] { orgID, gi.Id, gi.Description, newStart, newEnd });
                        }
                    }
                    break;
                case "Assignments":
                    orgDict = getOrgDict();
                    academicSessions = getCurrentAcademicSessions(targetYear);
                    // Graded items of every current session are requested in one batch. Each one
                    // becomes an assignment row of its Id and Name.
                    var assignmentList = new List<GradedItem>();
                    foreach (int acadSessionId in academicSessions.Keys)
                        sender.requestUrlsToRun.Enqueue("/" + acadSessionId + "/gradedItems");
                    var assignmentDict = sender.sendRequests(false);
                    log.writeLog("Found " + assignmentDict.Count.ToString() + " Assignment records", false);
                    foreach (string r in assignmentDict.Values)
                    {
                        if (r != null && r != "")
                            assignmentList.AddRange(QueryExecuter.deserializeJson<List<GradedItem>>(r));
                    }

                    // For sisC nothing is output.
                    if (sisC)
                        break;

                    objects.Add(new object[] { "assignmentid", "description" });
                    foreach(GradedItem a in assignmentList)
                    {
                        objects.Add(new object[] { a.Id, a.Name });
                    }
                    break;
                case "Grades":
                    orgDict = getOrgDict();
                    academicSessions = getCurrentAcademicSessions(targetYear);
                    curStudents = (List<Student>)sender.sendRequest<List<Student>>("/students");

                    // getOrgDict keys are school Ids. They are passed as strings to request each
                    // school's alpha grades.
                    List<string> orgList = new List<string>();
                    foreach (KeyValuePair<int, string> org in orgDict)
                    {
                        orgList.Add(org.Key.ToString());
                    }
                    var alphaGrades = getAlphaGrades(orgList);
                    var gradedItems = getGradedItems(academicSessions);
                    var gradingPeriods = getGradingPeriods(academicSessions);
                    objects.Add(new object[] { "organizationid", "studentid", "sectionid", "percent", "overallGrade", "termid" });

                    var overallGrade = new AlphaGrades();
                    var gradedItem = new GradedItem();
                    var gradingPeriod = new GradingPeriods();

                    // Each student and session pair gets its own batch of one request, so the
                    // requests run one at a time. For example, 500 students and 2 sessions give
                    // 1000 requests in sequence.
                    foreach (Student s in curStudents)
                    {
                        foreach (int acadSessionId in academicSessions.Keys)
                        {
                            sender.requestUrlsToRun.Enqueue("/"+ acadSessionId.ToString() + "/students/" + s.Id + "/grades");

                            results = sender.sendRequests(false);

                            foreach (KeyValuePair<string, string> r in results)
                            {
                                // Index 4 of the split URL key is the session Id, as in the
                                // schedule case.
                                string academicSessionID = r.Key.Split('/')[4];
                                string orgID = orgDict[academicSessions[Convert.ToInt32(academicSessionID)].SchoolId];
                                if (r.Value != null)
                                {
                                    foreach (Grades grade in QueryExecuter.deserializeJson<List<Grades>>(r.Value))
                                    {

                                        // These lookups reuse the variables declared above and
                                        // overwrite them for every grade; an id that is not found
                                        // (a numeric-only grade has no alpha grade) gives an empty record.
                                        if (!alphaGrades.TryGetValue(grade.AlphaGradeId, out overallGrade)) overallGrade = new AlphaGrades();
                                        if (!gradedItems.TryGetValue(grade.GradedItemId, out gradedItem)) gradedItem = new GradedItem();
                                        gradingPeriods.TryGetValue(gradedItem.GradingPeriodId, out gradingPeriod);
                                        // Each row carries the student number, the section, the
                                        // numeric grade as text, the alpha grade's Description and
                                        // the graded item Id in the termid column. The Description
                                        // is null when no alpha grade matched.
                                        objects.Add(new object[] { orgID, s.StudentNumber.ToString(), grade.SectionId.ToString(),
                                            grade.NumericGrade.ToString(), overallGrade.Description, grade.GradedItemId });
                                    }
                                }
                            }
                        }
                    }
                    break;
                case "Attendance":
                    orgDict = getOrgDict();
                    academicSessions = getCurrentAcademicSessions(targetYear);
                    absenceReasonDict = getAbsenceReasons();
                    log.writeLog("Starting attendance requests", false);
                    // The header row is added only for sisC false.
                    if (!sisC)
                        objects.Add(new object[] { "organizationid", "studentinternalID", "sectionid", "date", "category", "description" });

                    // With studentID "all", each student's sessions are fetched first. Daily and
                    // period absences are then requested only for pairs where the session is a
                    // current one.
                    if (studentID == "all")
                    {
                        curStudents = (List<Student>)sender.sendRequest<List<Student>>("/students");
                        foreach (Student s in curStudents)
                        {
                            sender.requestUrlsToRun.Enqueue("/students/" + s.Id + "/acadsessions");
                        }
                        resultDict = sender.sendRequests(false);
                        log.writeLog("Finished getting student academic sessions", false);
                        foreach (KeyValuePair<string, string> kvp in resultDict)
                        {
                            // For a key ending in /students/123/acadsessions, index 4 is
                            // "students" and index 5 is 123, given a base URL with one path
                            // segment after the host.
                            string[] values = kvp.Key.Split('/');
                            studentID = values[5];
                            var stuSessions = QueryExecuter.deserializeJson<List<StudentAcademicSession>>(kvp.Value);
                            foreach (StudentAcademicSession acadSess in stuSessions)
                            {
                                int sessionID = acadSess.AcadSessionId;
                                // Sessions outside the target year give no absence requests.
                                if (academicSessions.Keys.Contains(sessionID))
                                {
                                    sender.requestUrlsToRun.Enqueue("/" + sessionID + "/students/" + studentID + "/dailyAbsences");
                                    sender.requestUrlsToRun.Enqueue("/" + sessionID + "/students/" + studentID + "/periodAbsences");
                                }
                            }
                        }
                        // Daily and period replies come back in one batch and are handled alike.
                        resultDict = sender.sendRequests(false);
                        foreach (string r in resultDict.Values)
                        {
                            var absences = QueryExecuter.deserializeJson<List<Absences>>(r);
                            foreach (Absences abs in absences)
                            {
                                var absenceType = absenceReasonDict[abs.AbsenceReasonId];
                                objects.Add(new object[] { orgDict[academicSessions[abs.AcadSessionId].SchoolId],
                                    abs.StudentId, abs.SectionId, abs.Date,
                                    absenceType.Code, absenceType.Name });
                            }
                        }
                    }
                    else
                    {
                        // For a single student, only daily absences are requested for each current
                        // session, with the studentID text placed into the path as given.
                        foreach (int asID in academicSessions.Keys)
                        {
                            sender.requestUrlsToRun.Enqueue("/" + asID + "/students/" + studentID + "/dailyAbsences");
                        }
                        resultDict = sender.sendRequests(false);
                        // For sisC the replies are fetched but no rows are added.
                        if (!sisC)
                        {
                            foreach (string r in resultDict.Values)
                            {
                                attendance = QueryExecuter.deserializeJson<List<Absences>>(r);
                                foreach (Absences a in attendance)
                                {
                                    var absenceType = absenceReasonDict[a.AbsenceReasonId];
                                    objects.Add(new object[] { orgDict[academicSessions[a.AcadSessionId].SchoolId],
                                        a.StudentId, "", a.Date,
                                        absenceType.Code, absenceType.Name });
                                }
                            }
                        }
                    }
                    break;
            }

            watch.Stop();
            // Hours is only the hours part of the span. A run of 1 hour, 2 minutes and 3.456
            // seconds prints as "01 hours 02 minutes 03.456 seconds".
            var ts = watch.Elapsed;

            // Format and display the TimeSpan value. 
            string elapsedTime = String.Format("{0:00} hours {1:00} minutes {2:00}.{3:000} seconds",
                ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds);
            log.writeLog(type.ToUpper() + " query completed in: " + elapsedTime, false);

            // The whole result goes out as one item. Callers read it with a foreach and cast it
            // back to List<object>.
            yield return objects;
        }

        /// <summary>
        /// Maps gender Id to Name. The Flex builders compare the resolved name with "Male" and
        /// "Female".
        /// </summary>
        private Dictionary<int, string> getGenderDict()
        {
            Dictionary<int, string> genderDict = new Dictionary<int, string>();
            List<Gender> genders = (List<Gender>)sender.sendRequest<List<Gender>>("/genders");
            foreach (Gender g in genders)
            {
                genderDict[g.Id] = g.Name;
            }
            return genderDict;
        }

        /// <summary>
        /// Maps state Id to Name, used for the state of addresses.
        /// </summary>
        private Dictionary<int, string> getStatesDict()
        {
            Dictionary<int, string> statesDict = new Dictionary<int, string>();
            List<State> states = (List<State>)sender.sendRequest<List<State>>("/states");
            foreach (State g in states)
            {
                statesDict[g.Id] = g.Name;
            }
            return statesDict;
        }

        /// <summary>
        /// Builds a Person in the object format from a fetched person record. role picks the
        /// institution role key and how extra is used: the grade for "student", the academic title
        /// for "staff", and ignored otherwise. org and id become the sourced Id's agent instance
        /// and value.
        /// </summary>
        private static DataLinkSharedClasses.Person INowPersonToSisCentralPerson(Person p, string role, string org, string id, Dictionary<int, string> genderDict, Dictionary<int, string> statesDict, string extra = null)
        {
            DataLinkSharedClasses.Person sisCPerson = new DataLinkSharedClasses.Person();
            Role sisCRole = new Role();
            InstitutionRole sisCInstitutionRole = new InstitutionRole();
            sisCInstitutionRole.primaryRoleType = true;
            sisCRole.institutionRole[role] = sisCInstitutionRole;
            sisCPerson.roles.Add("institutionRole", sisCRole);
            sisCPerson.sourcedId.refAgentInstanceId = org;
            sisCPerson.sourcedId.sourcedId = id;
            sisCPerson.names["full"].last = p.LastName;
            sisCPerson.names["full"].first = p.FirstName;
            sisCPerson.names["full"].middle = p.MiddleName;
            if (role == "student")
                sisCPerson.demographics["primary"]._grade = extra;
            if (role == "staff")
                sisCRole.enrollment.academicTitle = extra;
            // The gender name is compared with "M" and "F". A GenderId missing from genderDict
            // makes the indexer throw, and the catch turns that into "unknown".
            try
            {
                if (genderDict[p.GenderId] == "M")
                    sisCPerson.demographics["primary"].gender = "male";
                else if (genderDict[p.GenderId] == "F")
                    sisCPerson.demographics["primary"].gender = "female";
                else
                    sisCPerson.demographics["primary"].gender = "unknown";
            }
            catch
            {
                sisCPerson.demographics["primary"].gender = "unknown";
            }
            sisCPerson.demographics["primary"].eventDate.birth = p.DateOfBirth;

            // Each physical address writes the homePrimary entry, so with several the last one
            // wins. The state lookup uses the indexer and throws for an unknown StateId. An
            // address that is both physical and mailing fills both entries.
            foreach (Address add in p.Addresses)
            {
                if (add.IsPhysical)
                {
                    sisCPerson.addresses["homePrimary"].nonfieldedStreetAddress1 = add.AddressLine1;
                    sisCPerson.addresses["homePrimary"].nonfieldedStreetAddress2 = add.AddressLine2;
                    sisCPerson.addresses["homePrimary"].city = add.City;
                    sisCPerson.addresses["homePrimary"].statePr = statesDict[add.StateId];
                    sisCPerson.addresses["homePrimary"].postcode = add.PostalCode;
                }
                if (add.IsMailing)
                {
                    // The mailing entry is replaced by a new Addresses object before its fields
                    // are set.
                    sisCPerson.addresses["mailingPrimary"] = new Addresses();
                    sisCPerson.addresses["mailingPrimary"].nonfieldedStreetAddress1 = add.AddressLine1;
                    sisCPerson.addresses["mailingPrimary"].nonfieldedStreetAddress2 = add.AddressLine2;
                    sisCPerson.addresses["mailingPrimary"].city = add.City;
                    sisCPerson.addresses["mailingPrimary"].statePr = statesDict[add.StateId];
                    sisCPerson.addresses["mailingPrimary"].postcode = add.PostalCode;
                }
            }
            // The last primary email wins for emailHomePrimary, and the last non-primary email
            // wins for emailSecondary.
            foreach (Email e in p.EmailAddresses)
            {
                if (e.IsPrimary)
                    sisCPerson.contacts.emailHomePrimary = e.EmailAddress;
                else
                    sisCPerson.contacts.emailSecondary = e.EmailAddress;
            }
            // Tests run in order for each number: IsPrimary first, then description words,
            // ignoring case. A primary number is not classed further, "Home Cell" counts as home,
            // and a mobile or cell number also fills sms. Later numbers of the same kind overwrite
            // earlier ones.
            foreach (phoneNumbers ph in p.TelephoneNumbers)
            {
                if (ph.IsPrimary)
                {
                    sisCPerson.contacts.telephonePrimary = ph.TelephoneNumber;
                }
                else if (ph.Description.ToLower().Contains("home"))
                {
                    sisCPerson.contacts.telephoneHome = ph.TelephoneNumber;
                }
                else if (ph.Description.ToLower().Contains("work"))
                {
                    sisCPerson.contacts.telephoneWork = ph.TelephoneNumber;
                }
                else if (ph.Description.ToLower().Contains("mobile") || ph.Description.ToLower().Contains("cell"))
                {
                    sisCPerson.contacts.mobile = ph.TelephoneNumber;
                    sisCPerson.contacts.sms = ph.TelephoneNumber;
                }
                else if (ph.Description.ToLower().Contains("sms") || ph.Description.ToLower().Contains("text"))
                {
                    sisCPerson.contacts.sms = ph.TelephoneNumber;
                }
            }

            return sisCPerson;


        }

        /// <summary>
        /// Turns a person record into the FlexPerson shape shared by the staff, student, parent and
        /// contact outputs. The lists and the five phone buckets are created first, so callers can
        /// read and add to them even when the record has no emails or phones.
        /// </summary>
        private static FlexPerson personToFlex(Person p, Dictionary<int, string> statesDict, Dictionary<int, string> genderDict, string id="")
        {
            var flexPerson = new FlexPerson();
            flexPerson.emailAddresses = new List<string>();
            flexPerson.phoneNumbers = new Dictionary<string, List<string>> { { "primary", new List<string>() }, { "home", new List<string>() }, { "work", new List<string>() }, { "mobile", new List<string>() }, { "other", new List<string>() } };
            flexPerson.smsNumbers = new List<string>();

            flexPerson.firstName = p.FirstName;
            flexPerson.lastName = p.LastName;
            flexPerson.middleName = p.MiddleName;
            flexPerson.birthDate = p.DateOfBirth;
            // The default empty id means the person Id as text is used; students pass their
            // StudentNumber instead. internalID keeps the numeric person Id either way.
            if (id == "")
                flexPerson.id = p.Id.ToString();
            else
                flexPerson.id = id;
            flexPerson.internalID = p.Id;
            string gender;
            // An unknown GenderId, or an unknown StateId below, leaves gender or state null
            // instead of throwing.
            genderDict.TryGetValue(p.GenderId, out gender);
            flexPerson.gender = gender;
            string state;
            if (p.Addresses != null)
            {
                // A null list on the record is skipped. With several physical addresses, the last
                // one's fields are kept.
                foreach (Address a in p.Addresses)
                {
                    if (a.IsPhysical)
                    {
                        flexPerson.address1 = a.AddressLine1;
                        flexPerson.address2 = a.AddressLine2;
                        flexPerson.city = a.City;
                        flexPerson.zip = a.PostalCode;
                        statesDict.TryGetValue(a.StateId, out state);
                        flexPerson.state = state;
                    }
                }
            }
            if (p.Languages != null)
            {
                // The last language flagged primary wins, and its LanguageId is stored as text.
                foreach (Language l in p.Languages)
                {
                    if (l.IsPrimary)
                        flexPerson.language = l.LanguageId.ToString();
                }
            }
            if (p.EmailAddresses != null)
            {
                // Every email address is kept in order, whether primary or not.
                foreach (Email e in p.EmailAddresses)
                {
                    flexPerson.emailAddresses.Add(e.EmailAddress);
                }
            }

            if (p.TelephoneNumbers != null)
            {
                foreach (phoneNumbers t in p.TelephoneNumbers)
                {
                    DataLinkLogger logger = new DataLinkLogger();
                    // The primary test is separate from the description chain, so a primary number
                    // also lands in one description bucket. A primary "Mobile" number goes to
                    // primary, mobile and smsNumbers. Descriptions are matched ignoring case, in
                    // the order home, work, then cell or mobile, and anything else goes to other.
                    if (t.IsPrimary)
                    {
                        flexPerson.phoneNumbers["primary"].Add(t.TelephoneNumber);
                    }
                    if (t.Description.ToLower().Contains("home"))
                        flexPerson.phoneNumbers["home"].Add(t.TelephoneNumber);
                    else if (t.Description.ToLower().Contains("work"))
                        flexPerson.phoneNumbers["work"].Add(t.TelephoneNumber);
                    else if (t.Description.ToLower().Contains("cell") || t.Description.ToLower().Contains("mobile"))
                    {
                        flexPerson.phoneNumbers["mobile"].Add(t.TelephoneNumber);
                        flexPerson.smsNumbers.Add(t.TelephoneNumber);
                    }
                    else
                        flexPerson.phoneNumbers["other"].Add(t.TelephoneNumber);
                }
            }
            return flexPerson;
        }

        /// <summary>
        /// Runs a query and converts the results into rows of objects to be written to a .csv file
        /// </summary>
        /// <param name="name"> The name of the query (option)</param>
        /// <param name="value"> The query as written</param>
        /// <param name="outputFileName"> The name of the output file to be created</param>
        /// <returns></returns>
        public override string executeQueryAndCreateFile(string name, string value, string outputFileName)
        {
            List<object> objects = new List<object>();
            // Stays false on every path, so createFile is always asked for a non-XML file.
            bool isXml = false;

            // Maps the menu names to executeQuery types. Each executeQuery case yields one list,
            // and the foreach keeps it in objects. A name with no case leaves objects empty, and
            // createFile is still called with the empty list.
            switch (name)
            {
                case "Organization":
                    foreach (var o in executeQuery("{'type':'organization'}")) objects = (List<object>)o;
                    break;
                case "Language Codes":
                    // Here value is used as the request path, so the query text names the API
                    // resource to list.
                    var languages = (List<Languages>)sender.sendRequest<List<Languages>>("/" + value);
                    objects.Add(new object[] { "language code", "name", "id" });
                    foreach (Languages l in languages)
                    {
                        objects.Add(new object[] { l.Code, l.Name, l.Id });
                    }
                    break;
                case "Student":
                    foreach (var o in executeQuery("{'type':'student'}")) objects = (List<object>)o;
                    break;
                case "Parent":
                    foreach (var o in executeQuery("{'type':'parent'}")) objects = (List<object>)o;
                    break;
                case "Contacts":
                    foreach (var o in executeQuery("{'type':'contact'}")) objects = (List<object>)o;
                    break;
                case "Staff":
                    foreach (var o in executeQuery("{'type':'staff'}")) objects = (List<object>)o;
                    break;
                case "CourseSection":
                    foreach (var o in executeQuery("{'type':'courses'}")) objects = (List<object>)o;
                    break;
                case "Schedule":
                    foreach (var o in executeQuery("{'type':'schedule'}")) objects = (List<object>)o;
                    break;
                case "Period Attendance":
                    foreach (var o in executeQuery("{'type':'PeriodAttendance'}")) objects = (List<object>)o;
                    break;
                case "Daily Attendance":
                    foreach (var o in executeQuery("{'type':'DailyAttendance'}")) objects = (List<object>)o;
                    break;
                case "Groups":
                    foreach (var o in executeQuery("{'type':'Groups'}")) objects = (List<object>)o;
                    break;
                case "Terms":
                    foreach (var o in executeQuery("{'type':'Terms'}")) objects = (List<object>)o;
                    break;
                case "Attendance History":
                    // studentID "all" sends the Attendance case down its every-student branch.
                    foreach (var o in executeQuery("{'type':'Attendance', 'studentID':'all'}")) objects = (List<object>)o;
                    break;
                case "Assignments":
                    foreach (var o in executeQuery("{'type':'Assignments', 'studentID':'all'}")) objects = (List<object>)o;
                    break;
                case "Assignment Scores":
                    foreach (var o in executeQuery("{'type':'Assignment Scores', 'studentID':'all'}")) objects = (List<object>)o;
                    break;
                case "Grades":
                    foreach (var o in executeQuery("{'type':'Grades', 'studentID':'all'}")) objects = (List<object>)o;
                    break;
                case "Photos":
                    // Photos skip executeQuery and createFile. One download per student goes into
                    // a Photos folder next to the output file, and the method returns "OK".
                    var students = (List<Student>)sender.sendRequest<List<Student>>("/students");
                    // Drops the file name from the path. For an outputFileName made of dir, sub
                    // and out.csv joined by the separator, the folder becomes dir, sub and Photos
                    // joined the same way.
                    var filesList = outputFileName.Split(Path.DirectorySeparatorChar).ToList<string>();
                    filesList.RemoveAt(filesList.Count - 1);
                    var photosFolder = string.Join(Path.DirectorySeparatorChar.ToString(), filesList) + Path.DirectorySeparatorChar + "Photos";
                    sender.downloadLocation = photosFolder;
                    foreach (Student s in students)
                    {
                        sender.requestUrlsToRun.Enqueue(string.Format("/persons/{0}/photo", s.Id));
                    }
                    // Download mode names each file after the Id taken from its path, so each
                    // photo is saved as Photos/<Id>.jpg.
                    sender.sendRequests(true);
                    return "OK";
            }

            //Now that all the info has been gotten, we create a .csv file with the results
            return createFile(outputFileName, objects, isXml);
        }

        /// <summary>
        /// Maps school Id to SchoolNumber for every school, active or not, unlike the organization
        /// case, which lists only active schools.
        /// </summary>
        private Dictionary<int, string> getOrgDict()
        {
            List<School> schools = (List<School>)sender.sendRequest<List<School>>("/schools");
            Dictionary<int, string> orgDict = new Dictionary<int, string>();
            foreach (School s in schools)
            {
                orgDict[s.Id] = s.SchoolNumber;
            }
            return orgDict;
        }

        /// <summary>
        /// School from the API. Id keys orgDict, and SchoolNumber is the organization id written to
        /// output.
        /// </summary>
        private class School
        {
            public int Id { get; set; }
            public bool IsActive { get; set; }
            public string Name { get; set; }
            public string SchoolNumber { get; set; }
        }

        /// <summary>
        /// Student record from the students endpoints. The code uses Id in request paths,
        /// StudentNumber as the exported student id, and StateIdNumber and AlternateStudentNumber
        /// as extra ids.
        /// </summary>
        private class Student
        {
            public bool ActiveDutyMilitaryFamily { get; set; }
            public string AlternateStudentNumber { get; set; }
            public string BirthCertNumber { get; set; }
            public string BirthCertVerifyNumber { get; set; }
            public int CountryOfResidenceId { get; set; }
            public string DateOfBirth { get; set; }
            public string DisplayName { get; set; }
            public string EmployerName { get; set; }
            public string FirstName { get; set; }
            public int GenderId { get; set; }
            public int GenerationId { get; set; }
            public bool GuardReserveMilitaryFamily { get; set; }
            public string Guid { get; set; }
            public int HomelessStatusId { get; set; }
            public int Id { get; set; }
            public bool IsAllowedInetAccess { get; set; }
            public bool IsHispanic { get; set; }
            public bool IsHomeless { get; set; }
            public bool IsHomeSchooled { get; set; }
            public bool IsImmigrant { get; set; }
            public string LastName { get; set; }
            public int LimitedEnglishId { get; set; }
            public int MaritalStatusId { get; set; }
            public string MiddleName { get; set; }
            public int MigrantFamilyId { get; set; }
            public int NextYearSchoolId { get; set; }
            public string OriginalEnrollmentDate { get; set; }
            public string PreferredName { get; set; }
            public int ProperTitleId { get; set; }
            public int ReligionId { get; set; }
            public string SocialSecurityNumber { get; set; }
            public string StateIdNumber { get; set; }
            public string StudentNumber { get; set; }
        }

        /// <summary>
        /// A student's link to an academic session. Only entries with Status "Enrolled" in a
        /// current session count toward a student's schools.
        /// </summary>
        private class StudentAcademicSession
        {
            public int AcadSessionId { get; set; }
            public int GradeLevelId { get; set; }
            public string Status { get; set; }
            public int StudentId { get; set; }
        }

        /// <summary>
        /// One section on a student's schedule. IsEnrolled filters the rows of the schedule case
        /// when sisC is false.
        /// </summary>
        private class StudentSchedule
        {
            public bool IsEnrolled { get; set; }
            public int SectionId { get; set; }
            public int StudentId { get; set; }
        }

        /// <summary>
        /// Session dates are strings, copied to output as given. SchoolId links a session to
        /// orgDict, and AcadYear is matched against the target year.
        /// </summary>
        private class AcademicSession
        {
            public int AcadYear { get; set; }
            public string ArchiveDate { get; set; }
            public int DaysInCycle { get; set; }
            public string Description { get; set; }
            public string EndDate { get; set; }
            public int Id { get; set; }
            public bool IsClosed { get; set; }
            public string Name { get; set; }
            public string SchedulingModel { get; set; }
            public int SchoolId { get; set; }
            public string StartDate { get; set; }
        }

        /// <summary>
        /// Only Id and RoomNumber are read, to label a section's room.
        /// </summary>
        private class Room
        {
            public string Description { get; set; }
            public int Id { get; set; }
            public string RoomNumber { get; set; }
            public int SchoolId { get; set; }
        }

        /// <summary>
        /// IsPhysical and IsMailing decide which output address a record fills, and StateId is
        /// looked up in the states map.
        /// </summary>
        private class Address
        {
            public string AddressLine1 { get; set; }
            public string AddressLine2 { get; set; }
            public string AddressNumber { get; set; }
            public string City { get; set; }
            public int CountryId { get; set; }
            public int CountyId { get; set; }
            public string Description { get; set; }
            public int Id { get; set; }
            public bool IsHeadOfHousehold { get; set; }
            public bool IsListed { get; set; }
            public bool IsMailing { get; set; }
            public bool IsPhysical { get; set; }
            public double Latitude { get; set; }
            public double Longitude { get; set; }
            public int PersonId { get; set; }
            public string PostalCode { get; set; }
            public int StateId { get; set; }
            public string SubdivisionName { get; set; }
        }

        /// <summary>
        /// Email entry. IsPrimary matters only in the object format.
        /// </summary>
        private class Email
        {
            public string Description { get; set; }
            public string EmailAddress { get; set; }
            public bool IsListed { get; set; }
            public bool IsPrimary { get; set; }
            public int PersonId { get; set; }
        }

        /// <summary>
        /// A person's language. The primary one's LanguageId becomes preferredLanguage1ID.
        /// </summary>
        private class Language
        {
            public bool IsPrimary { get; set; }
            public int LanguageId { get; set; }
            public int PersonId { get; set; }
        }

        /// <summary>
        /// Telephone entry. Description is matched ignoring case to sort numbers into home, work,
        /// mobile and other.
        /// </summary>
        private class phoneNumbers
        {
            public string Description { get; set; }
            public bool IsListed { get; set; }
            public bool IsPrimary { get; set; }
            public int PersonId { get; set; }
            public string TelephoneNumber { get; set; }
        }

        public class Ethnicity
        {
            public int EthnicityId { get; set; }
            public bool IsPrimary { get; set; }
            public int Percentage { get; set; }
            public int PersonId { get; set; }
        }

        public class Nationality
        {
            public int Id { get; set; }
            public bool IsPrimary { get; set; }
            public int NationalityId { get; set; }
            public int PersonId { get; set; }
        }

        /// <summary>
        /// Full person record from /import/persons/{id}. Its list properties may be absent, which
        /// personToFlex checks for.
        /// </summary>
        private class Person
        {
            public List<Address> Addresses { get; set; }
            public List<Email> EmailAddresses { get; set; }
            public List<Ethnicity> Ethnicities { get; set; }
            public List<Language> Languages { get; set; }
            public List<Nationality> Nationalities { get; set; }
            public List<phoneNumbers> TelephoneNumbers { get; set; }
            public int? CountryOfResidenceId { get; set; }
            public string DateOfBirth { get; set; }
            public string DisplayName { get; set; }
            public int EducationLevelId { get; set; }
            public string EmployerName { get; set; }
            public string FirstName { get; set; }
            public int GenderId { get; set; }
            public int GenerationId { get; set; }
            public string Guid { get; set; }
            public int Id { get; set; }
            public bool IsHispanic { get; set; }
            public bool IsHomeless { get; set; }
            public string LastName { get; set; }
            public int MaritalStatusId { get; set; }
            public string MiddleName { get; set; }
            public string PersonNumber { get; set; }
            public string PreferredName { get; set; }
            public int ProperTitleId { get; set; }
            public int ReligionId { get; set; }
        }

        /// <summary>
        /// Language list returned for the Language Codes option. Code, Name and Id become the three
        /// columns.
        /// </summary>
        private class Languages
        {
            public string Code { get; set; }
            public string Description { get; set; }
            public int Id { get; set; }
            public bool IsActive { get; set; }
            public bool IsSystem { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// Only Id and Name are read, for the state map.
        /// </summary>
        private class State
        {
            public string Code { get; set; }
            public int CountryId { get; set; }
            public string Description { get; set; }
            public int Id { get; set; }
            public bool IsActive { get; set; }
            public bool IsSystem { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// Grade level. Name is what the students' gradeLevel and grade fields receive.
        /// </summary>
        private class GradeLevel
        {
            public string Description { get; set; }
            public int Id { get; set; }
            public string Name { get; set; }
            public int Sequence { get; set; }
        }

        /// <summary>
        /// Link from a student to a contact. IsCustodian splits contacts between the parent and
        /// contact outputs, ContactId is the person to fetch, and IsEmergencyContact goes into
        /// extras.
        /// </summary>
        private class Contact
        {
            public bool CanPickUp { get; set; }
            public int ContactId { get; set; }
            public int ContactRelationshipId { get; set; }
            public string Description { get; set; }
            public bool IsCustodian { get; set; }
            public bool IsEmergencyContact { get; set; }
            public bool IsFamilyMember { get; set; }
            public bool IsResponsibleForBill { get; set; }
            public bool IsStudentVisibleInHomeAccess { get; set; }
            public bool ReceivesBill { get; set; }
            public bool ReceivesMailings { get; set; }
            public int StudentId { get; set; }
        }

        /// <summary>
        /// Staff record. Id keys the per-staff maps and AltStaffNumber becomes teacherinternalID.
        /// PrimaryClassificationId, PrimarySchoolId and StaffNumber are read for the role and the
        /// object output.
        /// </summary>
        private class Staff
        {
            public string AltStaffNumber { get; set; }
            public int CountryOfResidenceId { get; set; }
            public string DateOfBirth { get; set; }
            public string DisplayName { get; set; }
            public string FirstName { get; set; }
            public int GenderId { get; set; }
            public int GenerationId { get; set; }
            public string Guid { get; set; }
            public int Id { get; set; }
            public string LastName { get; set; }
            public int MaritalStatusId { get; set; }
            public string MiddleName { get; set; }
            public string PreferredName { get; set; }
            public int PrimaryClassificationId { get; set; }
            public int PrimarySchoolId { get; set; }
            public int ProperTitleId { get; set; }
            public int ReligionId { get; set; }
            public string SocialSecurityNumber { get; set; }
            public string StaffNumber { get; set; }
            public string StateIdNumber { get; set; }
        }

        /// <summary>
        /// Classification definition. IsInstructor and Name set the staff role, and Name also sets
        /// the title.
        /// </summary>
        private class StaffClassification
        {
            public string Code { get; set; }
            public string Description { get; set; }
            public int Id { get; set; }
            public bool IsActive { get; set; }
            public bool IsInstructor { get; set; }
            public bool IsSystem { get; set; }
            public string Name { get; set; }
        }

        private class StaffSchoolClassification
        {
            /// <summary>
            /// Typed as object so any JSON value fits. Only null versus non-null is tested, with
            /// null meaning the position is still open.
            /// </summary>
            public object EndDate { get; set; }
            public double Fte { get; set; }
            public int Id { get; set; }
            public bool IsPrimary { get; set; }
            public bool IsItinerant { get; set; }
            public int SchoolId { get; set; }
            public int StaffClassificationId { get; set; }
            public int StaffId { get; set; }
            public object StartDate { get; set; }
        }

        /// <summary>
        /// Course. FullName is the title and CourseNumber the label in section output.
        /// </summary>
        private class Course
        {
            public string AltCourseNumber { get; set; }
            public string CourseNumber { get; set; }
            public int CourseTypeId { get; set; }
            public string FullName { get; set; }
            public int Id { get; set; }
            public int MaxGradeLevelId { get; set; }
            public int MinGradeLevelId { get; set; }
            public string ShortName { get; set; }
            public string StateCourseNumber { get; set; }
        }

        /// <summary>
        /// Section in an academic session. CourseId, RoomId and AcadSessionId are looked up in the
        /// course, room and session maps, and PrimaryTeacherId names its instructor.
        /// </summary>
        private class Section
        {
            public int AcadSessionId { get; set; }
            public string AltCourseNumber { get; set; }
            public int CourseId { get; set; }
            public string CourseNumber { get; set; }
            public int CourseTypeId { get; set; }
            public string FullName { get; set; }
            public string FullSectionNumber { get; set; }
            public int Id { get; set; }
            public int MaxGradeLevelId { get; set; }
            public int MinGradeLevelId { get; set; }
            public int PrimaryTeacherId { get; set; }
            public int RoomId { get; set; }
            public string SectionNumber { get; set; }
            public string ShortName { get; set; }
            public string StateCourseNumber { get; set; }
        }

        /// <summary>
        /// Gender definition. Id and Name fill the gender map.
        /// </summary>
        public class Gender
        {
            public string Code { get; set; }
            public string Description { get; set; }
            public string Descriptor { get; set; }
            public int Id { get; set; }
            public bool IsActive { get; set; }
            public bool IsSystem { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// One absence from the daily or period absence endpoints. AbsenceReasonId, AcadSessionId
        /// and PeriodId are keys into the maps built by the attendance cases.
        /// </summary>
        public class Absences
        {
            public string AbsenceLevel { get; set; }
            public int AbsenceReasonId { get; set; }
            public int AcadSessionId { get; set; }
            public string Date { get; set; }
            public int Id { get; set; }
            public bool IsExcused { get; set; }
            public string Note { get; set; }
            public int PeriodId { get; set; }
            public int SectionId { get; set; }
            public int StudentId { get; set; }
        }

        /// <summary>
        /// Absence reason. Code and Name become the category and description columns.
        /// </summary>
        public class AbsenceReasons
        {
            public string Code { get; set; }
            public string Description { get; set; }
            public int Id { get; set; }
            public bool IsActive { get; set; }
            public bool IsExcused { get; set; }
            public bool IsSystem { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// Period. Name is what output shows for a PeriodId.
        /// </summary>
        public class Period
        {
            public int AcadSessionId { get; set; }
            public string Description { get; set; }
            public int Id { get; set; }
            public string Name { get; set; }
            public int Sequence { get; set; }
        }

        /// <summary>
        /// Section meeting slot. Only PeriodId is read.
        /// </summary>
        public class SectionSchedule
        {
            public int DayTypeId { get; set; }
            public int PeriodId { get; set; }
            public int SectionId { get; set; }
        }

        /// <summary>
        /// Term in a session. Id and AcadSessionId tie grading periods to a school.
        /// </summary>
        public class Term
        {
            public int AcadSessionId { get; set; }
            public string Code { get; set; }
            public string Description { get; set; }
            public string EndDate { get; set; }
            public int Id { get; set; }
            public string Name { get; set; }
            public string StartDate { get; set; }
        }

        /// <summary>
        /// Link between a section and a term. TermId becomes the termid column of course rows.
        /// </summary>
        public class SectionTerm
        {
            public bool AwardCredit { get; set; }
            public int SectionId { get; set; }
            public int TermId { get; set; }
        }

        /// <summary>
        /// User account. Username becomes webLoginID, and when the API returns nothing, sendRequest
        /// gives an instance whose Username is null.
        /// </summary>
        public class Users
        {
            public int Id { get; set; }
            public int PersonId { get; set; }
            public int StaffId { get; set; }
            public int StudentId { get; set; }
            public string Username { get; set; }
        }

        //this is for the id to description in userfields
        public class StudentUserFields
        {
            public int StudentId { get; set; }
            public int UserFieldId { get; set; }
            public string Value { get; set; }
            /// <summary>
            /// Nullable so entries with no chosen value can be told apart; the Groups case skips
            /// those.
            /// </summary>
            public int? ValueId { get; set; }
        }

        /// <summary>
        /// Graded item. GradingPeriodId links it to a grading period, and the Terms case writes it
        /// as a term row.
        /// </summary>
        public class GradedItem
        {
            public string Description { get; set; }
            public int GradingPeriodId { get; set; }
            public string Name { get; set; }
            public int Id { get; set; }
            public bool IncludeOnReportCard { get; set; }
            public bool IsAlphaOnly { get; set; }
            public int Sequence { get; set; }
        }        
        
        public class GradingPeriods
        {
            public string Code { get; set; }
            public string Description { get; set; }
            /// <summary>
            /// Parsed as DateTime, unlike the string dates elsewhere, so the Terms case formats
            /// these dates with DateTime.ToString in the current culture.
            /// </summary>
            public DateTime EndDate { get; set; }
            public int Id { get; set; }
            public string Name { get; set; }
            public string SchoolAnnouncement { get; set; }
            public DateTime StartDate { get; set; }
            public int TermId { get; set; }
        }
        
        /// <summary>
        /// Letter grade definition. Description fills the overallGrade column.
        /// </summary>
        public class AlphaGrades
        {
            public string Description { get; set; }
            public int Id { get; set; }
            public string Name { get; set; }
            public int SchoolId { get; set; }
        }

        /// <summary>
        /// A student's grade on a graded item. AlphaGradeId and GradedItemId are looked up in the
        /// maps built by the Grades case.
        /// </summary>
        public class Grades
        {
            public int AlphaGradeId { get; set; }
            public int GradedItemId { get; set; }
            /// <summary>
            /// Decimal, turned into text with ToString, so the decimal separator follows the
            /// current culture: 87.5 prints as 87,5 under a culture that uses a comma.
            /// </summary>
            public decimal NumericGrade { get; set; }
            public int SectionId { get; set; }
            public int StudentId { get; set; }
        }

        /// <summary>
        /// Sends GET requests to the API, either one at a time on the calling thread (sendRequest)
        /// or in throttled batches from requestUrlsToRun (sendRequests). Each request is an
        /// APIRequest built with the static token in force at that moment.
        /// </summary>
        public class RequestSender
        {
            /// <summary>
            /// Set from the constructor's retryCount, 3 by default.
            /// </summary>
            public int retry { get; set; }

            private string user;
            private string pass;
            private string baseURL;
            /// <summary>
            /// Relative paths waiting for sendRequests. It is public so that callers enqueue
            /// directly, and the next sendRequests call empties it, whoever queued the paths.
            /// </summary>
            public Queue<string> requestUrlsToRun;
            /// <summary>
            /// Folder for download mode, created by sendRequests if missing. It must be set before
            /// sendRequests(true) is called.
            /// </summary>
            public string downloadLocation { get; set; }

            public RequestSender(string username, string password, string url, int retryCount = 3)
            {
                retry = retryCount;
                requestUrlsToRun = new Queue<string>();
                user = username;
                pass = password;
                // Trailing slashes are removed so that queued paths, which start with '/', join
                // without a double slash.
                baseURL = url.TrimEnd(new char[] { '/' });
            }

            /// <summary>
            /// Runs every queued path and returns a map from full URL to reply text, which is empty
            /// in download mode. Two queued copies of one path share a key, so only one reply is
            /// kept. Returns after the queue is empty and every started request has finished.
            /// </summary>
            public Dictionary<string, string> sendRequests(bool download = false)
            {
                Dictionary<string, string> results = new Dictionary<string, string>();

                List<APIRequest> runningRequests = new List<APIRequest>();
                List<APIRequest> finishedRequests = new List<APIRequest>();

                bool finished = false;
                while (!finished)
                {
                    // Tops up to 20 running requests per pass, each on its own thread.
                    while (runningRequests.Count < 20 && requestUrlsToRun.Count != 0)
                    {
                        // Each request reads the static token when it is built, so a token change
                        // affects only requests created afterwards.
                        var toRun = new APIRequest(InformationNowQueryExecuter.newToken);
                        Thread newThread = null;
                        if (!download)
                        {
                            toRun.url = baseURL + requestUrlsToRun.Dequeue();
                            newThread = new Thread(toRun.runRequest);
                        }
                        else
                        {
                            if (!Directory.Exists(downloadLocation))
                            {
                                Directory.CreateDirectory(downloadLocation);
                            }
                            var filenameInfo = requestUrlsToRun.Dequeue();
                            // Photo paths look like /persons/{id}/photo. Split on '/', index 0 is
                            // empty, 1 is "persons" and 2 is the Id, so the file is saved as
                            // <downloadLocation>/<Id>.jpg.
                            string studentId = filenameInfo.Split('/').ToList()[2];
                            string fileName = string.Format(Path.DirectorySeparatorChar + "{0}.jpg", studentId);
                            toRun.downloadLocation = downloadLocation + fileName;
                            toRun.url = baseURL + filenameInfo;
                            newThread = new Thread(toRun.downloadFile);
                        }
                        newThread.Start();
                        runningRequests.Add(toRun);
                    }

                    foreach (APIRequest running in runningRequests)
                    {
                        if (running.finished)
                            finishedRequests.Add(running);
                    }
                    // finishedRequests is cleared at the end of every pass, so it holds only the
                    // requests that finished in this pass. Those are removed from the running list
                    // and their results stored once.
                    runningRequests = runningRequests.Except(finishedRequests).ToList();
                    if (runningRequests.Count == 0 && requestUrlsToRun.Count == 0)
                        finished = true;

                    // A request's url includes the base URL, so the keys are full URLs, which
                    // callers split to recover Ids.
                    foreach (APIRequest request in finishedRequests)
                    {
                        results[request.url] = request.result;
                    }
                    finishedRequests.Clear();
                }
                return results;

            }

            /// <summary>
            /// Runs one request on the calling thread and deserializes the reply as T. A null
            /// result is replaced by a new T from its parameterless constructor, so callers get an
            /// empty list or an object with default fields instead of null.
            /// </summary>
            public Object sendRequest<T>(string path)
            {
                var request = new APIRequest(InformationNowQueryExecuter.newToken);
                request.url = baseURL + path;
                request.runRequest();
                var result = QueryExecuter.deserializeJson<T>(request.result);
                if (result != null)
                    return result;
                else
                    return (T)Activator.CreateInstance(typeof(T));
            }

            /// <summary>
            /// Class to handle an individual web request/response with API. Each instance represents a single infinite campus API request. Web Client is timed out at 30 seconds
            /// </summary>
            public class APIRequest
            {
                /// <summary>
                /// Each request has its own web client, and so its own headers.
                /// </summary>
                private PLWebClient plclient;

                /// <summary>
                /// Builds the client with a Session authorization header from the token passed in,
                /// plus the application key header. retry is set to 3 for this request.
                /// </summary>
                public APIRequest(string token)
                {
                    // newToken here is the outer class's static field, so building a request
                    // writes the given token back into that shared field.
                    newToken = token;
                    finished = false;
                    plclient = new PLWebClient(30);
                    plclient.Headers.Add(HttpRequestHeader.Authorization, "Session " + newToken);
                    plclient.Headers.Add("ApplicationKey", "YOUR_APPLICATION_KEY");
                    retry = 3;
                }

                public string result { get; set; } //Result to be filled either as error or JSON
                public string url { get; set; } //url to be sent to. Concatenated with base URL
                public bool finished { get; set; } //determine when the request has finished
                public string downloadLocation { get; set; }
                private int retry { get; set; }

                //meant to be run within a new thread
                public void runRequest()
                {
                    // Blocks until the reply is read. It runs on a worker thread in sendRequests,
                    // or on the caller's thread in sendRequest. finished is set only after result,
                    // so a poller that sees finished can read result.
                    result = plclient.DownloadStringWithRetryOnError(url, retry);
                    finished = true;
                }

                /// <summary>
                /// Asks for a fresh token and stores it in the shared static newToken, so requests
                /// built afterwards use it. Requests already built keep their old header.
                /// </summary>
                public void GetNewToken()
                {
                    string[] urlParts = url.Split('/');
                    // The first four pieces of the split URL are the scheme, an empty piece, the
                    // host and the first path segment. The token is requested from that base plus
                    // /token, which matches the constructor when the base URL has one segment
                    // after the host.
                    string tokenUrl = urlParts[0] + "/" + urlParts[1] + "/" + urlParts[2] + "/" + urlParts[3];
                    string tokenString = OAuth.getOauth2Token(tokenUrl + "/token", InformationNowQueryExecuter.userName, InformationNowQueryExecuter.passWord, "ApplicationKey=YOUR_APPLICATION_KEY");
                    // A reply equal to that error text, ignoring case, leaves the token unchanged.
                    if (tokenString.ToLower() != "error getting the json")
                    {
                        Dictionary<string, string> tokenAndTime = JsonConvert.DeserializeObject<Dictionary<string, string>>(tokenString);
                        tokenAndTime.TryGetValue("access_token", out newToken);
                    }
                }

                /// <summary>
                /// Download errors are caught and dropped, so a missing photo leaves no file and
                /// the batch carries on. result is empty either way.
                /// </summary>
                public void downloadFile()
                {
                    try
                    {
                        plclient.DownloadFile(url, downloadLocation);
                    }
                    catch (Exception)
                    {

                    }
                    result = "";
                    finished = true;
                }
            }
        }

        /// <summary>
        /// Middle form of a person shared by the Flex builders. Address, state and gender are
        /// already resolved to text, phones are sorted under primary, home, work, mobile and other,
        /// and smsNumbers holds the mobile ones.
        /// </summary>
        private class FlexPerson
        {
            public string id { get; set; }
            public int internalID { get; set; }
            public string firstName { get; set; }
            public string lastName { get; set; }
            public string middleName { get; set; }
            public string birthDate { get; set; }
            public List<string> emailAddresses { get; set; }
            public List<string> smsNumbers { get; set; }
            public Dictionary<string, List<string>> phoneNumbers { get; set; }
            public string address1 { get; set; }
            public string address2 { get; set; }
            public string city { get; set; }
            public string state { get; set; }
            public string zip { get; set; }
            public string gender { get; set; }
            public string language { get; set; }
        }

        /// <summary>
        /// Handles one student on its own thread. It finds the student's enrolled schools and
        /// grades in the current sessions, fetches the person, fills either result or
        /// SISCentralResult, and then sets finished for the polling loop in executeQuery.
        /// </summary>
        private class StudentInfoGenerator
        {
            public List<DataLinkSharedClasses.Person> SISCentralResult;
            public List<FlexObject.FlexStudent> result { get; set; }
            public bool finished { get; set; }
            public int stuID { get; set; }

            private Student s;
            private Dictionary<int, AcademicSession> academicSessions;
            private Dictionary<int, string> gradeLevelDict;
            private Dictionary<int, string> statesDict;
            private Dictionary<int, string> orgDict;
            /// <summary>
            /// One entry per enrolled current session, holding the school Id and the grade level
            /// name. sendRequest fills it and both generate methods read it.
            /// </summary>
            private List<Tuple<int, string>> schoolIDs;
            private Dictionary<int, string> genderDict;
            private Dictionary<string, string> usersDict;
            private RequestSender sender;

            public StudentInfoGenerator(Student stu, RequestSender send, Dictionary<int, AcademicSession> ac, Dictionary<int, string> gld, Dictionary<int, string> sd, Dictionary<int, string> od, Dictionary<int, string> gd, Dictionary<string, string> ud)
            {
                sender = send;
                stuID = stu.Id;
                finished = false;
                result = new List<FlexObject.FlexStudent>();
                s = stu;
                academicSessions = ac;
                gradeLevelDict = gld;
                statesDict = sd;
                orgDict = od;
                schoolIDs = new List<Tuple<int, string>>();
                genderDict = gd;
                usersDict = ud;
                SISCentralResult = new List<DataLinkSharedClasses.Person>();
            }

            /// <summary>
            /// Sends two requests on the generator's thread: the student's sessions, then the full
            /// person record.
            /// </summary>
            private Person sendRequest()
            {
                var stuSessions = (List<StudentAcademicSession>)sender.sendRequest<List<StudentAcademicSession>>("/students/" + s.Id + "/acadsessions");
                foreach(StudentAcademicSession stuSession in stuSessions)
                {
                    // Only Enrolled entries in a current session count. gradeLevelDict uses the
                    // indexer, so an unknown GradeLevelId throws here.
                    if (academicSessions.Keys.Contains(stuSession.AcadSessionId) && stuSession.Status == "Enrolled")
                    {
                        schoolIDs.Add(new Tuple<int, string>(academicSessions[stuSession.AcadSessionId].SchoolId, gradeLevelDict[stuSession.GradeLevelId]));
                    }
                }

                Person p = (Person)sender.sendRequest<Person>("/import/persons/" + s.Id);
                return p;
            }

            public void generateFlexResults()
            {
                var p = sendRequest();
                if (p != null)
                {
                    string user = "";
                    
                    // StudentNumber is passed as the id, so flexPerson.id is the student number
                    // while internalID stays the person Id.
                    FlexPerson flexPerson = personToFlex(p, statesDict, genderDict, s.StudentNumber);

                    if (usersDict.ContainsKey(p.Id.ToString()))
                    {
                        usersDict.TryGetValue(p.Id.ToString(), out user);
                    }

                    // One FlexStudent per enrolled current session. A student enrolled at two
                    // schools gives two rows that differ in school and grade, and one with no
                    // enrolled session gives no row.
                    foreach (var tup in schoolIDs)
                    {
                        var flexStu = new FlexObject.FlexStudent();
                        flexStu.organizationid = orgDict[tup.Item1];

                        flexStu.studentid = flexPerson.id;
                        if (s.StateIdNumber != null)
                        {
                            // Each row is a new FlexStudent, so these extras keys are added only
                            // once per row.
                            flexStu.extras.Add("otherID", s.StateIdNumber.ToString());
                        }
                        if (s.AlternateStudentNumber != null)
                        {
                            flexStu.extras.Add("alternateStudentID", s.AlternateStudentNumber.ToString());
                        }
                        flexStu.webLoginID = user;
                        flexStu.firstName = flexPerson.firstName;
                        flexStu.lastName = flexPerson.lastName;
                        flexStu.middleName = flexPerson.middleName;
                        if (flexPerson.gender == "Male") flexStu.gender = FlexObject.Genders.M;
                        else if (flexPerson.gender == "Female") flexStu.gender = FlexObject.Genders.F;
                        flexStu.gradeLevel = tup.Item2;
                        flexStu.preferredLanguage1ID = flexPerson.language;
                        flexStu.address1 = flexPerson.address1;
                        flexStu.address2 = flexPerson.address2;
                        flexStu.city = flexPerson.city;
                        flexStu.state = flexPerson.state;
                        flexStu.zip = flexPerson.zip;
                        // phoneNumbers is flexPerson's own dictionary, shared by all rows of this
                        // student. The sms entry is set with the indexer, so later rows replace it
                        // instead of throwing.
                        flexStu.phoneNumbers = flexPerson.phoneNumbers;
                        flexStu.phoneNumbers["sms"] = flexPerson.smsNumbers;
                        flexStu.emailAddresses["primary"] = flexPerson.emailAddresses;
                        flexStu.studentinternalID = flexPerson.internalID.ToString();

                        DateTime dt;
                        // A null or unparsable birth date leaves DateTime.MinValue.
                        DateTime.TryParse(flexPerson.birthDate, out dt);
                        flexStu.birthDate = dt;
                        result.Add(flexStu);
                    }
                }
                // Set last, after result is filled. The executeQuery loop reads result only after
                // it sees this flag.
                finished = true;
            }
            public void generateSISCentralObjects()
            {
                Person p = sendRequest();
                if (p != null)
                {
                    foreach (var tup in schoolIDs)
                    {
                        // The org passed is the numeric SchoolId, not the school number, and the
                        // grade level name goes in as the grade.
                        SISCentralResult.Add(INowPersonToSisCentralPerson(p, "student", tup.Item1.ToString(), s.StudentNumber, genderDict, statesDict, tup.Item2));
                    }
                }
                finished = true;
            }
        }

        /// <summary>
        /// Builds FlexParent rows for one student's custodian contacts on its own thread, one row
        /// per custodian for each enrolled current school.
        /// </summary>
        private class ParentInfoGenerator
        {
            private RequestSender sender;
            private Student s;
            private Dictionary<int, AcademicSession> academicSessions;
            private Dictionary<int, string> statesDict;
            private Dictionary<int, string> orgDict;
            private Dictionary<int, string> genderDict;
            public List<FlexObject.FlexParent> results { get; set; }
            public bool finished { get; set; }
            public int stuID { get; set; }
            Boolean continueUsers = false;

            public ParentInfoGenerator(Student stu, RequestSender send, Dictionary<int, AcademicSession> ac, Dictionary<int, string> sd, Dictionary<int, string> od, Dictionary<int, string> gd)
            {
                sender = send;
                stuID = stu.Id;
                finished = false;
                results = new List<FlexObject.FlexParent>();
                s = stu;
                academicSessions = ac;
                statesDict = sd;
                orgDict = od;
                genderDict = gd;
            }

            /// <summary>
            /// Requests run in this order: the student's sessions, the contact list, then one
            /// person record per custodian.
            /// </summary>
            public void startParentInfoRequest()
            {
                //determine orgID
                var orgIds = new List<int>();
                var stuSessions = (List<StudentAcademicSession>)sender.sendRequest<List<StudentAcademicSession>>("/students/" + s.Id + "/acadsessions");
                foreach (StudentAcademicSession stuSession in stuSessions)
                {
                    if (academicSessions.Keys.Contains(stuSession.AcadSessionId) && stuSession.Status == "Enrolled")
                    {
                        orgIds.Add(academicSessions[stuSession.AcadSessionId].SchoolId);
                    }
                }

                //get contacts with relationship ID
                var contacts = (List<Contact>)sender.sendRequest<List<Contact>>("/students/" + s.Id + "/contacts");
                var User = new Users();
                foreach (Contact c in contacts)
                {
                    // Contacts that are not custodians are left to contactsInfoGenerator.
                    if (!c.IsCustodian) continue;
                    var person = (Person)sender.sendRequest<Person>("/import/persons/" + c.ContactId);
                    Dictionary<string, string> userDict = new Dictionary<string, string>();
                    if (continueUsers)
                    {
                        User = (Users)sender.sendRequest<Users>("/persons/" + c.ContactId + "/user");
                        if (User.Id == 0 && User.Username == null)
                        {
                            continueUsers = false;
                        }
                    }
                    if (!userDict.ContainsKey(c.ContactId.ToString()))
                    {
                        userDict[c.ContactId.ToString()] = User.Username;
                    }
                    // No id is passed, so parentid is the contact's person Id as text.
                    var flexed = personToFlex(person, statesDict, genderDict);
                    // One row per enrolled current school. With none, the custodian gives no row.
                    foreach (int orgID in orgIds)
                    {
                        var flexPar = new FlexObject.FlexParent();
                        flexPar.parentid = flexed.id;
                        flexPar.organizationid = orgDict[orgID];
                        flexPar.studentid = s.StudentNumber.ToString();
                        flexPar.studentinternalID = s.Id.ToString();
                        flexPar.webLoginID = User.Username;
                        flexPar.firstName = flexed.firstName;
                        flexPar.lastName = flexed.lastName;
                        flexPar.middleName = flexed.middleName;
                        if (flexed.gender == "Male") flexPar.gender = FlexObject.Genders.M;
                        else if (flexed.gender == "Female") flexPar.gender = FlexObject.Genders.F;
                        flexPar.preferredLanguage1ID = flexed.language;
                        flexPar.address1 = flexed.address1;
                        flexPar.address2 = flexed.address2;
                        flexPar.city = flexed.city;
                        flexPar.state = flexed.state;
                        flexPar.zip = flexed.zip;
                        flexPar.phoneNumbers = flexed.phoneNumbers;
                        flexPar.phoneNumbers["sms"] = flexed.smsNumbers;
                        flexPar.emailAddresses["primary"] = flexed.emailAddresses;
                        if (flexed.birthDate != "")
                        {
                            DateTime dt;
                            DateTime.TryParse(flexed.birthDate, out dt);
                            flexPar.birthDate = dt;
                        }
                        // bool.ToString gives "True" or "False".
                        flexPar.extras["IsEmergency"] = c.IsEmergencyContact.ToString();
                        results.Add(flexPar);
                    }

                }
                // Set after every contact has been handled, so the polling loop reads a complete
                // results list.
                finished = true;
            }
        }

        /// <summary>
        /// Same flow as ParentInfoGenerator, but it keeps the contacts that are not custodians and
        /// sets no webLoginID.
        /// </summary>
        private class contactsInfoGenerator
        {
            private RequestSender sender;
            private Student s;
            private Dictionary<int, AcademicSession> academicSessions;
            private Dictionary<int, string> statesDict;
            private Dictionary<int, string> orgDict;
            private Dictionary<int, string> genderDict;
            public List<FlexObject.FlexContact> results { get; set; }
            public bool finished { get; set; }
            public int stuID { get; set; }
            
            public contactsInfoGenerator(Student stu, RequestSender send, Dictionary<int, AcademicSession> ac, Dictionary<int, string> sd, Dictionary<int, string> od, Dictionary<int, string> gd)
            {
                sender = send;
                stuID = stu.Id;
                finished = false;
                results = new List<FlexObject.FlexContact>();
                s = stu;
                academicSessions = ac;
                statesDict = sd;
                orgDict = od;
                genderDict = gd;
            }
            /// <summary>
            /// Requests run in this order: the student's sessions, the contact list, then one
            /// person record per contact that is not a custodian.
            /// </summary>
            public void startcontactsInfoRequest()
            {
                //determine orgID
                var orgIds = new List<int>();
                var stuSessions = (List<StudentAcademicSession>)sender.sendRequest<List<StudentAcademicSession>>("/students/" + s.Id + "/acadsessions");
                foreach (StudentAcademicSession stuSession in stuSessions)
                {
                    if (academicSessions.Keys.Contains(stuSession.AcadSessionId) && stuSession.Status == "Enrolled")
                    {
                        orgIds.Add(academicSessions[stuSession.AcadSessionId].SchoolId);
                    }
                }

                //get contacts with relationship ID
                var contacts = (List<Contact>)sender.sendRequest<List<Contact>>("/students/" + s.Id + "/contacts");
                foreach (Contact c in contacts)
                {
                    // Custodians are skipped here because they go to the parent output.
                    if (!c.IsCustodian)
                    {
                        var person = (Person)sender.sendRequest<Person>("/import/persons/" + c.ContactId);
                        var flexed = personToFlex(person, statesDict, genderDict);
                        foreach (int orgID in orgIds)
                        {
                            var flexContact = new FlexObject.FlexContact();
                            flexContact.parentid = flexed.id;
                            // Indexer lookup, so an enrolled school Id missing from orgDict
                            // throws.
                            flexContact.organizationid = orgDict[orgID];
                            flexContact.studentid = s.StudentNumber.ToString();
                            flexContact.studentinternalID = s.Id.ToString();
                            flexContact.firstName = flexed.firstName;
                            flexContact.lastName = flexed.lastName;
                            flexContact.middleName = flexed.middleName;
                            if (flexed.gender == "Male") flexContact.gender = FlexObject.Genders.M;
                            else if (flexed.gender == "Female") flexContact.gender = FlexObject.Genders.F;
                            flexContact.preferredLanguage1ID = flexed.language;
                            flexContact.address1 = flexed.address1;
                            flexContact.address2 = flexed.address2;
                            flexContact.city = flexed.city;
                            flexContact.state = flexed.state;
                            flexContact.zip = flexed.zip;
                            flexContact.phoneNumbers = flexed.phoneNumbers;
                            flexContact.phoneNumbers["sms"] = flexed.smsNumbers;
                            flexContact.emailAddresses["primary"] = flexed.emailAddresses;
                            if (flexed.birthDate != "")
                            {
                                DateTime dt;
                                DateTime.TryParse(flexed.birthDate, out dt);
                                flexContact.birthDate = dt;
                            }
                            flexContact.extras["IsEmergency"] = c.IsEmergencyContact.ToString();
                            results.Add(flexContact);
                        }
                    }
                }
                // Set last, after results is complete, so the polling loop in executeQuery can
                // collect it.
                finished = true;
            }
        }
    }
}
