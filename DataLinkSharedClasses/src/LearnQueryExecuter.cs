/*
 * Fetches records from the Learn public REST API with an OAuth2 client-credentials token and turns
 * them into result rows or Flex output files. The constructor derives the host base and requests
 * the token; url and the client credentials sit in static fields shared by every instance and by
 * ThreadedSender, and every request URL is built from that base. requestAll follows the API's
 * paging links and gathers every page into one list through RootObject, while the single-object
 * request methods return an empty model when the body does not parse. executeQuery builds a header
 * row plus data rows of grades or assignments for one student, and executeQueryAndCreateFile maps
 * all courses and users into Flex objects and writes them with createFile. ThreadedSender and
 * APIRequest send queued GET requests on separate threads.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;
using Newtonsoft.Json;
using System.Linq;
using System.Reflection;
using System.Threading;
using static DataLinkSharedClasses.FlexObject;

namespace DataLinkSharedClasses
{
    public class LearnQueryExecuter:QueryExecuter
    {
        /// <summary>
        /// Bearer token for every request this instance sends. After a failed login it holds the
        /// sentinel "No token recieved", which testConnection and executeQueryAndCreateFile compare
        /// against, so that exact text must match in all three places.
        /// </summary>
        private string token;
        static string url;
        /// <summary>
        /// Static so ThreadedSender, which holds no reference to an executer, can request a fresh
        /// token; each constructor call overwrites it.
        /// </summary>
        public static string clientId { get; set; }
        public static string clientSecret { get; set; }

        /// <summary>
        /// The access token as received, copied before the sentinel is substituted, so it stays
        /// null when the login fails.
        /// </summary>
        public string newToken { get; set; }

        /// <summary>
        /// host may carry any path; only its scheme and authority are kept. The token request runs
        /// here synchronously, so construction waits on the network call.
        /// </summary>
        public LearnQueryExecuter(string host, string client_id, string client_secret)
        {
            string[] hostParts = host.Split('/');
            url = hostParts[0]+"/"+hostParts[1]+"/"+hostParts[2];
            clientId = client_id;
            clientSecret = client_secret;
            // Client-credentials grant against the Learn token endpoint; the returned text is
            // either the JSON token response or error text.
            string tokenString = OAuth.getOauth2Token(url+"/learn/api/public/v1/oauth2/token", client_id, client_secret, "grant_type=client_credentials");
            Dictionary<string, string> tokenJson;
            tokenJson = deserializeJson<Dictionary<string, string>>(tokenString);
            // Error text that is not JSON (no answer from the host) leaves token null too.
            if (tokenJson != null)
                tokenJson.TryGetValue("access_token", out token);
            newToken = token;
            if (token == null)
            {
                //something went wrong, but this will be discovered in testConnection()
                token = "No token recieved";
            }
        }
        /// <summary>
        /// Nothing to open or close: each APIRequest creates and sends its own HTTP request with
        /// KeepAlive off.
        /// </summary>
        public override void closeConnection()
        {
        }

        public override void openConnection()
        {
        }

        /// <summary>
        /// Reports only whether the constructor got a token. No request is sent, so a token the API
        /// later rejects still logs as working.
        /// </summary>
        public override void testConnection()
        {
            if (token != "No token recieved")
                log.writeLog("Connection is working");
            else
                log.writeLog("Error: Didn't recieve token. Check client Id, client secret, and URL");
        }

        //models for response objects and support classes
        #region Classes
        public class ThreadedSender
        {
            /// <summary>
            /// Token for the requests this sender starts. It begins as the caller's token and is
            /// replaced by GetNewToken.
            /// </summary>
            private String token;
            /// <summary>
            /// URLs still to send. Callers fill it before sendQueue, which drains it in first-in,
            /// first-out order.
            /// </summary>
            public Queue<string> urlsToSend { get; set; }
            /// <summary>
            /// Pairs of (url, body or error text) in completion order, not queue order, so the url
            /// is how a response is matched to its request. sendQueue never clears it, so a second
            /// run also returns the earlier pairs.
            /// </summary>
            public List<Tuple<string,string>> responses { get; set; }
            public bool done;
            public ThreadedSender(String token)
            {
                this.token = token;
                urlsToSend = new Queue<string>();
                done = false;
                responses = new List<Tuple<string, string>>();
            }
            /// <summary>
            /// Requests a new token with the static url and credentials of the last constructed
            /// LearnQueryExecuter. When OAuth returns the text "error getting the json" in any
            /// letter case, the previous token is kept.
            /// </summary>
            public void GetNewToken()
            {   
                string tokenString = OAuth.getOauth2Token(LearnQueryExecuter.url + "/learn/api/public/v1/oauth2/token", LearnQueryExecuter.clientId, LearnQueryExecuter.clientSecret, "grant_type=client_credentials");
                if (tokenString.ToLower() != "error getting the json")
                {
                    Dictionary<string, string> tokenJson;
                    tokenJson = JsonConvert.DeserializeObject<Dictionary<string, string>>(tokenString);
                    // If the response has no access_token key, TryGetValue sets token to null.
                    tokenJson.TryGetValue("access_token", out token);
                }
            }
            /// <summary>
            /// Polling loop: each pass starts at most one new request thread, then collects every
            /// request that has finished. It returns once the queue is empty and no request is
            /// still pending.
            /// </summary>
            public List<Tuple<string,string>> sendQueue()
            {
                DataLinkLogger logger = new DataLinkLogger();
                List<APIRequest> senders = new List<APIRequest>();
                List<APIRequest> completedThreads = new List<APIRequest>();
                Boolean doMoreUrls = true;
                while (doMoreUrls)
                {
                    // At most 11 requests run at once: a new one starts only while 0 to 10 are in
                    // flight.
                    if (senders.Count < 11 && urlsToSend.Count > 0)//we add thread, and pause thread to let it run
                    {
                        // Checked before dequeuing, so a refresh happens whenever the remaining
                        // count is a multiple of 1000. With 2500 queued it happens at 2000 and at
                        // 1000 remaining; a queue of exactly 1000 refreshes at once. Requests
                        // already running keep the old token.
                        if (urlsToSend.Count % 1000 == 0) //get new token
                        {
                            GetNewToken();
                        }
                        String url = urlsToSend.Dequeue();
                        APIRequest s = new APIRequest(url, token);
                        // Each request gets its own thread. The loop never joins these threads and
                        // sees completion only through result.
                        Thread t = new Thread(s.sendRequest);
                        t.Start();//let request beging
                        senders.Add(s);
                    }
                    foreach (APIRequest s in senders)//check each possible request for completion, then add its results to the outcome
                    {
                        // result starts as "" and sendRequest overwrites it with the body, the
                        // error status and body, or the exception message. Any other value
                        // therefore marks the request done, error text included.
                        if (s.result != "") //check to see if request is done
                        {
                            responses.Add(new Tuple<string, string>(s.url, s.result));
                            completedThreads.Add(s);
                        }
                        else
                        {
                            // Written on every pass for each request still running, so a slow
                            // request produces many log lines.
                            logger.writeLog("Result is null" + s.url);
                        }
                    }
                    // Except matches by reference here, since APIRequest does not override
                    // equality; only the exact finished objects are removed.
                    senders = senders.Except(completedThreads).ToList();//clear out the entries that are done from the sending thread pool
                    completedThreads.Clear();//clear completed thread
                    // The loop ends only when nothing is queued or running. Until then it keeps
                    // polling without pausing.
                    if (senders.Count == 0 && urlsToSend.Count == 0)//a final check before exiting
                    {
                        doMoreUrls = false;
                        break;
                    }
                }
                return responses;
            } 
        }
        /// <summary>
        /// One GET with a bearer token. result stays "" until sendRequest finishes, and
        /// ThreadedSender uses that as its done flag.
        /// </summary>
        private class APIRequest
        {
            private HttpWebRequest request;
            public string result { get; set; }
            public string url { get; set; }

            public APIRequest(string requestUrl, string token)
            {
                url = requestUrl;
                request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                request.Headers.Add("Authorization", "Bearer " + token);
                // With KeepAlive off, the connection is closed after each response.
                request.KeepAlive = false;
                result = "";
            }
            
            /// <summary>
            /// A WebException never escapes. On success result gets the body. On an error status it
            /// gets " Error getting the JSON: Status:&lt;code&gt; Body:&lt;body&gt;". With no
            /// response at all it gets the exception message. Other exception types propagate to
            /// the caller.
            /// </summary>
            public void sendRequest()
            {
                HttpWebResponse response;
                try
                {
                    response = (HttpWebResponse)request.GetResponse();
                    // The body is decoded as UTF-8, as the server sends its JSON.
                    using (var readStream = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        result = readStream.ReadToEnd();
                    }

                }
                catch (WebException ex)
                {
                    // GetResponse throws for error statuses, but the exception still carries the
                    // response with its status code and body.
                    response = (HttpWebResponse)ex.Response;
                    if (response == null)
                    {
                        // No response object, for example when the connection could not be made.
                        // It returns early because there is no response to dispose.
                        result = ex.Message;
                        return;
                    }
                    else
                        using (var readStream = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                        {
                            // This text, leading space included, is what requestAll puts into its
                            // WebException when the body does not parse.
                            result = " Error getting the JSON: Status:" + response.StatusCode + " Body:" + readStream.ReadToEnd();
                        }
                }
                // Reached after a successful read and after an error response, not after the early
                // return.
                response.Dispose();
            }
        }
        //user class components
        public class Duration
        {
            /// <summary>
            /// Json.NET binds these model properties by name, so each name must match the API's
            /// JSON key. Keys missing from a response leave null, or 0 and false for value types.
            /// </summary>
            public string type { get; set; }
            public string start { get; set; }
            public string end { get; set; }
            /// <summary>
            /// Non-nullable, so an absent value reads as 0.
            /// </summary>
            public int daysOfUse { get; set; }

        }
        public class Availability
        {
            /// <summary>
            /// Kept as text. The Courses file case drops a course only when this is exactly
            /// "Disabled".
            /// </summary>
            public string available { get; set; }
            public Duration duration { get; set; }

        }
        public class Enrollment
        {
            public string type { get; set; }
            public string start { get; set; }

        }
        public class Locale
        {
            public Boolean force { get; set; }

        }
        public class Name
        {
            public string given { get; set; }
            public string family { get; set; }
            public string middle { get; set; }
            public string title { get; set; }

        }
        public class Contact
        {
            public string email { get; set; }
            public string homePhone { get; set; }
            public string mobilePhone { get; set; }
            public string businessPhone { get; set; }
            public string businessFax { get; set; }

        }
        public class Address
        {
            public string zipCode { get; set; }
        }

        public class Job
        {
            public string department { get; set; }
            public string company { get; set; }

        }
        /// <summary>
        /// The Score object for the GradeColumnObject. 
        /// </summary>
        public class Score
        {
            /// <summary>
            /// Read as score.possible by both Assignments cases, which expect the column to include
            /// its score object.
            /// </summary>
            public double possible { get; set; }
            /// <summary>
            /// Nullable, so an absent value stays null rather than 0.
            /// </summary>
            public int? decimalPlaces { get; set; }
        }
        public class AnonymousGrading
        {
            public string type { get; set; }
            public string releaseAfter { get; set; }
        }
        public class Grading
        {
            /// <summary>
            /// A type of "calculated" in any letter case picks overall grades in the Grades query
            /// and excludes the column in the Assignments query. A null type is skipped by both.
            /// </summary>
            public string type { get; set; }
            /// <summary>
            /// Timestamp text; the Assignments query keeps only the part before 'T'.
            /// </summary>
            public string due { get; set; }
            public int? attemptsAllowed { get; set; }
            public string scoringModel { get; set; }
            public AnonymousGrading anonymousGrading { get; set; }
        }
        #endregion

        #region ReturnObjects
            /// <summary>
            /// The GradeColumn Object. Used to get the Grade Column from a given ID. This ID is a GradeColumnID, not a GradebookAssignments
            /// </summary>
        public class GradeColumnsClass
        {
            public string id { get; set; }
            public string externalId { get; set; }
            public string name { get; set; }
            public string description { get; set; }
            /// <summary>
            /// Nullable, so an absent key stays null. The Assignments file case keeps only columns
            /// where it is null, not ones reporting false.
            /// </summary>
            public bool? externalGrade { get; set; }
            public string created { get; set; }
            public Score score { get; set; }
            public Availability availability { get; set; }
            public Grading grading { get; set; }
            public string contentId { get; set; }

        }
        public class UserMembershipClass
        {
            public string userId { get; set; }
            public string courseId { get; set; }
            public string dataSourceId { get; set; }
            public string created { get; set; }
            public Availability availability { get; set; }
            public string courseRoleId { get; set; }
        }
        public class GradebookAssignmentsClass
        {
            public string userId { get; set; }
            public string columnId { get; set; }
            public string status { get; set; }
            public bool exempt { get; set; }
            /// <summary>
            /// Non-nullable, so an entry without a score reads as 0 rather than blank.
            /// </summary>
            public double score { get; set; }
            /// <summary>
            /// May be null; the Assignments query replaces null with "".
            /// </summary>
            public string text { get; set; }
            public string overridden { get; set; }
        }
        public class UserClass
        {
            public string id { get; set; }
            public string uuid { get; set; }
            public string externalId { get; set; }
            public string dataSourceId { get; set; }
            public string userName { get; set; }
            public string educationLevel { get; set; }
            public string gender { get; set; }
            public string created { get; set; }
            public string lastLogin { get; set; }
            public List<string> systemRoleIds { get; set; }
            public Availability availability { get; set; }
            /// <summary>
            /// Can be null; the Staff file skips users without it.
            /// </summary>
            public Name name { get; set; }
            public Contact contact { get; set; }
            /// <summary>
            /// The Assignment Scores file processes only users where this is set.
            /// </summary>
            public string studentId { get; set; }
            public Address address { get; set; }
            public string birthDate { get; set; }
            public Locale locale { get; set; }
            public Job    job { get; set; }
        }
        public class CourseClass
        {
            public string id { get; set; }
            public string uuid { get; set; }
            public string externalId { get; set; }
            public string dataSourceId { get; set; }
            /// <summary>
            /// Split on '_' in the Courses and Assignments file cases to get an organization id.
            /// </summary>
            public string courseId { get; set; }
            public string name { get; set; }
            public string created { get; set; }
            public bool organization { get; set; }
            public string ultraStatus { get; set; }
            public bool allowGuests { get; set; }
            public bool readOnly { get; set; }
            public Availability availability { get; set; }
            public Enrollment enrollment { get; set; }
            public Locale locale { get; set; }
            public string description { get; set; }
            /// <summary>
            /// Used by the Grades query to look up the term name.
            /// </summary>
            public string termId { get; set; }
        }
        public class TermClass
        {
            public string id { get; set; }
            public string externalId { get; set; }
            public string dataSourceId { get; set; }
            public string name { get; set; }
            public string description { get; set; }
            public Availability availability { get; set; }
        }
        public class DataSourceClass
        {
            public string id { get; set; }
            public string externalId { get; set; }
            public string description { get; set; }
        }
        /// <summary>
        /// Paging class to signify the next call. 
        /// </summary>
        public class Paging
        {
            /// <summary>
            /// A path relative to the host. requestAll prefixes it with url, and a null paging
            /// object ends the loop.
            /// </summary>
            public string nextPage { get; set; }
        }
        /// <summary>
        /// A root Object for the Learn API. This will be filled from the associated calling functions.
        /// results - list of objects
        /// paging - paging for more calls if there are more than 100 results. Handled internally.
        /// To add another object type:
        /// 1.) Build new Class that corresponds exactly to the object type, see above examples. 
        /// 2.) Create a list of those objects here.
        /// 3.) Create a request in either requestCourseObject(), requestUserObject(), requestColumnObject(),or create a request alike
        /// 4.) Handle the object in executeQuery(). This object is currently stored in an Enumerable list. 
        ///     An example of the handle case is in "case "Grades":". This is where you want to call requestAll();
        /// </summary>
        public class RootObject
        {
            /// <summary>
            /// Each list is named after its class in lower case because requestAll renames the
            /// "results" key to classType.ToLower(). A new list must follow that pattern, or its
            /// items are never read.
            /// </summary>
            public List<CourseClass> courseclass { get; set; }
            public List<UserClass> userclass { get; set; }
            public List<DataSourceClass> datasourceclass { get; set; }
            public List<GradeColumnsClass> gradecolumnsclass { get; set; }
            public List<UserMembershipClass> usermembershipclass { get; set; }
            public List<GradebookAssignmentsClass> gradebookassignmentsclass { get; set; }
            public Paging paging { get; set; }
        }
        #endregion

        #region Requests
        /// <summary>
        /// Supplies all urls from the API test connection to get all objects. Defaults to API time limit of 100 records per URL.
        /// </summary>
        /// <param name="fullUrl"> The url of the first API Request </param>
        /// <param name="classType"> The object type from the base JSON object. This is found in RootObject</param>
        /// <returns> Enumerable Object containing all JSON Objects. </returns>
        public List<object> requestAll(string fullUrl, string classType) 
        {
            // Sends the pages one at a time on the calling thread with this instance's token.
            // Unlike ThreadedSender, it has no concurrency and no token refresh.
            APIRequest request;
            List<object> allEntries = new List<object>();
            do// each result return's the next results with the current results. 
            {
                request = new APIRequest(fullUrl, token);
                request.sendRequest();//request the first 100 objects
                // For classType "CourseClass", {"results":[ becomes {"courseclass":[ and binds to
                // RootObject.courseclass. Replace rewrites every occurrence of that text in the
                // body, not only the opening key.
                string resultWithClassType = request.result.Replace("{\"results\":[", "{\"" + classType.ToLower() + "\":["); //replace the object key with the class key name. 
                RootObject root = deserializeJson<RootObject>(resultWithClassType);
                // A body that does not parse (an HTTP error's status and body, or a network
                // error's message) fails the request with that text.
                if (root == null)
                    throw new WebException(request.result);
                // Every non-null list is added, not only the one named by classType, so items from
                // any matching list end up in the result.
                PropertyInfo[] parts = root.GetType().GetProperties(); //loop through the possible properties of the Root Object, if the API returns an object type not mentioned in the Root Object, the object will not decode.
                foreach (PropertyInfo part in parts)
                {
                    if (part.Name != "paging")
                    {
                        // A classType with no matching property leaves every list null, so that
                        // page adds nothing and raises no error.
                        if (part.GetValue(root) != null)//if the corrosponding class is not null, add it to the enumerable list
                        {
                            Object result = part.GetValue(root);
                            // The cast works because List<T> of a class type is covariant to
                            // IEnumerable<object>.
                            IEnumerable<object> list = (IEnumerable<object>)result;
                            allEntries.AddRange(list);
                        }
                    }
                    else
                    {
                        //check for next page.
                        if (root.paging != null)//if there is more results, keep going
                        {
                            // GetProperties has no fixed order, but fullUrl only matters at the
                            // loop test, so handling paging before or after the lists gives the
                            // same result.
                            fullUrl = url + root.paging.nextPage;
                        }
                        else
                        {
                            fullUrl = null;//because we are doing a do-while it needs to be null to exit. 
                        }
                    }
                }
            } while (fullUrl != null);
            return allEntries;
        }

        /// <summary>
        /// Sends one request and parses the body. When the body does not parse, a fresh empty
        /// object is returned, so callers get null fields rather than a null reference and an error
        /// body is not reported.
        /// </summary>
        public GradeColumnsClass requestColumnObject(string fullUrl)//for getting column objects because the api returns one column, not in a list. 
        {
            APIRequest request;
            GradeColumnsClass emptyColumn = new GradeColumnsClass();
            request = new APIRequest(fullUrl, token);
            request.sendRequest();
            GradeColumnsClass result = deserializeJson<GradeColumnsClass>(request.result);
            if (result == null)
                return emptyColumn;
            else
                return result;
        }
        /// <summary>
        /// Used by executeQuery with a "userName:" lookup. The empty UserClass returned on failure
        /// has userName null, which the caller's match test treats as not found.
        /// </summary>
        public UserClass requestUserObject(string fullUrl)//for getting single User object
        {
            APIRequest request;
            UserClass emptyUser = new UserClass();
            request = new APIRequest(fullUrl, token);
            request.sendRequest();
            UserClass result = deserializeJson<UserClass>(request.result);
            if (result == null)
                return emptyUser;
            else
                return result;
        }
        /// <summary>
        /// Used with an internal id by the Grades query and with the "externalId:" prefix by the
        /// Assignments query.
        /// </summary>
        public CourseClass requestCourseObject(string fullUrl)
        {
            APIRequest request;
            CourseClass emptyCourse = new CourseClass();
            request = new APIRequest(fullUrl, token);
            request.sendRequest();
            CourseClass result = deserializeJson<CourseClass>(request.result);
            if (result == null)
                return emptyCourse;
            else
                return result;
        }
        /// <summary>
        /// A failed lookup returns an empty TermClass, so the Grades row gets a null term name.
        /// </summary>
        public TermClass requestTermObject(string fullUrl)
        {
            APIRequest request;
            TermClass emptyTerm = new TermClass();
            request = new APIRequest(fullUrl, token);
            request.sendRequest();
            TermClass result = deserializeJson<TermClass>(request.result);
            if (result == null)
                return emptyTerm;
            else
                return result;
        }
        #endregion
        /// <summary>
        /// query must be a JSON object with string values, read for "studentid", "organizationid",
        /// "sectionid" and "type". The result is a two-element list, header row then data rows. For
        /// any type other than "Grades" or "Assignments", both lists are empty, but the student
        /// lookup is still sent.
        /// </summary>
        public override IEnumerable<object> executeQuery(string query, Boolean sisCentral = false)
        {
            // A query that does not parse leaves jsonObject null, and the TryGetValue calls below
            // then throw.
            Dictionary<string, string> jsonObject = deserializeJson<Dictionary<string, string>>(query);

            string studentid = "";
            // A missing key sets the out variable to null, overriding the "" it started with.
            jsonObject.TryGetValue("studentid", out studentid);
            string organizationid = "";
            jsonObject.TryGetValue("organizationid", out organizationid);
            string sectionid = "";
            jsonObject.TryGetValue("sectionid", out sectionid);
            string requestType = "";
            jsonObject.TryGetValue("type", out requestType);
            //Using student ID is looking up the user_name in learn because the student query is passed through SIS Central.
            UserClass student = requestUserObject(url + "/learn/api/public/v1/users/userName:" + studentid);
            // When the user-name lookup matches, studentid becomes the internal id. Otherwise the
            // passed value is used unchanged in the URLs below, as an internal id.
            if (student.userName == studentid)
            {
                studentid = student.id;
            }
            List<Object[]> result = new List<Object[]>();
            switch (requestType)
            {
                case ("Grades"):
                {
                    // Header names. The fourth column, "percent", receives the entry's numeric
                    // score.
                    result.Add(new object[] { "sectionid", "termName", "overallGrade", "percent"});
                    log.writeLog("Student : " + studentid);
                    // Every course membership of the student, across all pages.
                    var allUserCourses = requestAll(url + "/learn/api/public/v1/users/" + studentid + "/courses", "UserMembershipClass").Cast<LearnQueryExecuter.UserMembershipClass>().ToList();
                    log.writeLog("found " +allUserCourses.Count().ToString()+ " student memberships");
                    foreach (UserMembershipClass membership in allUserCourses)
                     {
                        log.writeLog("requesting for course: " + membership.courseId);
                        CourseClass courseToHandle = requestCourseObject(url + "/learn/api/public/v1/courses/" + membership.courseId);
                        string term = courseToHandle.termId;
                        string courseExternalId = courseToHandle.externalId;
                        // Overwritten with each membership's course id, so the Grades query
                        // ignores any sectionid in the query.
                        sectionid = membership.courseId;
                        var allEntries = requestAll(url + "/learn/api/public/v1/courses/" + sectionid + "/gradebook/users/" + studentid, "GradebookAssignmentsClass").Cast<LearnQueryExecuter.GradebookAssignmentsClass> ().ToList();
                        log.writeLog("found " + allEntries.Count().ToString() + " student grades");
                        // The term is requested once per course, even when several courses share
                        // it.
                        TermClass termToHandle = requestTermObject(url + "/learn/api/public/v1/terms/" + term);
                        log.writeLog("found "+ termToHandle.name +" term");
                        foreach (GradebookAssignmentsClass a in allEntries)
                        {
                            // One column request per gradebook entry, so a course with N entries
                            // costs N column requests on top of the paged entry list.
                            GradeColumnsClass columnToCheck = requestColumnObject(url + "/learn/api/public/v1/courses/" + sectionid + "/gradebook/columns/" + a.columnId);
                            if (columnToCheck.grading != null && columnToCheck.grading.type != null && columnToCheck.grading.type.ToLower() == "calculated")
                            {
                                // Row: course external id, term name, grade text, numeric score.
                                result.Add(new object[] { courseExternalId, termToHandle.name, a.text, a.score });
                            }
                        }
                        log.writeLog("added grades to result set");
                    }
                        break;
                }
                case ("Assignments"):
                {
                        // Eleven header names, matching the eleven values added for each row
                        // below.
                        result.Add(new object[] { "assignmentid", "description", "type", "sectionid", "assignedDate","dueDate","possible"
                            , "studentid", "comments", "grade", "points"});
                        // The query's sectionid is treated as the course externalId. When the
                        // lookup echoes it back, it is replaced by the internal id; otherwise it
                        // is used unchanged.
                        var course = requestCourseObject(url + "/learn/api/public/v1/courses/externalId:" + sectionid);
                        if(course.externalId == sectionid)
                        {
                            sectionid = course.id;
                        }
                        var allEntries = requestAll(url + "/learn/api/public/v1/courses/" + sectionid + "/gradebook/users/" + studentid, "GradebookAssignmentsClass")
                            .Cast<LearnQueryExecuter.GradebookAssignmentsClass>().ToList();
                        log.writeLog(url + "/learn/api/public/v1/courses/" + sectionid + "/gradebook/users/" + studentid);
                        foreach (GradebookAssignmentsClass a in allEntries)
                        {
                            GradeColumnsClass columnToCheck = requestColumnObject(url + "/learn/api/public/v1/courses/" + sectionid + "/gradebook/columns/" + a.columnId);
                            log.writeLog(url + "/learn/api/public/v1/courses/" + sectionid + "/gradebook/columns/" + a.columnId);
                            string text = "";
                            string dueDate = "";
                            if (a.text != null)
                            {
                                text = a.text;
                            } 
                            if(columnToCheck.grading != null)
                            {
                                if(columnToCheck.grading.due != null)
                                {
                                    // Keeps the date part before 'T' of the due timestamp; a value
                                    // without 'T' is kept whole.
                                    dueDate = columnToCheck.grading.due.Split('T').First();
                                }
                            }
                            // The opposite of the Grades filter: only non-calculated columns are
                            // kept.
                            if (columnToCheck.grading != null && columnToCheck.grading.type != null && columnToCheck.grading.type.ToLower() != "calculated" ) 
                            {
                                // assignedDate and grade stay blank. possible and points are
                                // written as text with ToString.
                                result.Add(new object[] { columnToCheck.id, columnToCheck.name, columnToCheck.grading.type, sectionid, "",
                                dueDate,columnToCheck.score.possible.ToString(),studentid,text,"", a.score.ToString()});
                            }
                        }
                      break;
                }
                default:
                    break;
            }


            // The service reads a list holding the header row, then a list of the rows.
            return new List<object> { result.Take(1).ToList<object>(), result.Skip(1).ToList<object>() };
        }
        /// <summary>
        /// Writes one Flex file chosen by name ("Staff", "Courses", "Assignments" or "Assignment
        /// Scores") and returns createFile's result. Any other name returns "" without writing
        /// anything.
        /// </summary>
        public override string executeQueryAndCreateFile(string name, string value, string outputFileName)
        {
             // Same sentinel as the constructor sets; the error text is returned before any
             // request is sent.
             if (token == "No token recieved" )
                return "Error: Didn't recieve token. Check client Id, client secret, and URL";
            String createdFile = "";
            Boolean append = false;
            List<object> myList = new List<object>();

            // Both complete lists are fetched before the switch whatever name asks for, so every
            // call pages through all courses and all users.
            var courses = requestAll(url + "/learn/api/public/v1/courses", "CourseClass").Cast<LearnQueryExecuter.CourseClass>().ToList();
            var users = requestAll(url + "/learn/api/public/v1/users", "UserClass").Cast<LearnQueryExecuter.UserClass>().ToList();
            switch (name)
            {
                case ("Staff"):
                    {
                        List<FlexStaff> myStaff = new List<FlexStaff>();
                        foreach (UserClass user in users)
                        {
                            FlexStaff myStuff = new FlexStaff();
                            // Users without a name object are left out of the staff file.
                            if (user.name == null)
                                continue;
                            myStuff.teacherid = user.externalId;
                            myStuff.webLoginID = user.userName;
                            myStuff.firstName = user.name.given;
                            myStuff.lastName = user.name.family;
                            myStaff.Add(myStuff);
                        } 
                        myList = FlexObject.getFlexFile(myStaff);
                        createdFile = createFile(outputFileName, myList, append);
                        break;
                    }
                case ("Courses"):
                    {
                        List<FlexCourse> myCourse = new List<FlexCourse>();
                        log.writeLog("Found "+courses.Count().ToString()+ " courses");
                        foreach (CourseClass course in courses)
                        {
                            FlexCourse myStuff = new FlexCourse();
                            String organizationid = "";
                            if (course.courseId.Contains('_'))
                            {
                                // The organization id is the second '_' segment of courseId, e.g.
                                // "X_12_A" gives "12". A course without '_' has a blank one.
                                organizationid = course.courseId.Split('_')[1];
                            }
                            myStuff.organizationid = organizationid;
                            myStuff.organizationinternalID = course.dataSourceId;
                            myStuff.courseid = course.courseId;
                            myStuff.name = course.name;
                            // Only the exact value "Disabled" drops a course; any other value, or
                            // different letter case, is kept.
                            if (course.availability.available != "Disabled")
                            {
                                myCourse.Add(myStuff);
                            }
                        }
                        myList = FlexObject.getFlexFile(myCourse);
                        createdFile = createFile(outputFileName, myList, append);
                        break;
                    }
                case ("Assignments"):
                    {
                        List<FlexAssignment> myAssignments = new List<FlexAssignment>();
                        foreach (CourseClass course in courses)
                        {
                            String organizationid = "";
                            if (course.courseId.Contains('_'))
                            {
                                // Same '_' segment rule as the Courses case.
                                organizationid = course.courseId.Split('_')[1];
                            }
                            // One paged request per course for all its gradebook columns.
                            var columns = requestAll(url + "/learn/api/public/v1/courses/" + course.id + "/gradebook/columns", "GradeColumnsClass").Cast<LearnQueryExecuter.GradeColumnsClass>().ToList();
                            foreach (GradeColumnsClass gradeColumn in columns)
                            {
                                // Null means the key was absent from the column. A column
                                // reporting true or false is left out.
                                if (gradeColumn.externalGrade == null)
                                {
                                    FlexAssignment myStuff = new FlexAssignment();
                                    myStuff.organizationid = organizationid;
                                    myStuff.assignmentid = gradeColumn.id;
                                    myStuff.sectioninternalID = course.courseId;
                                    myStuff.description = gradeColumn.name;
                                    myStuff.sectionid = course.externalId;
                                    // Every row gets the fixed type "Assignment", whatever the
                                    // column's grading type.
                                    myStuff.type = "Assignment";
                                    myStuff.possible = gradeColumn.score.possible.ToString();
                                    myAssignments.Add(myStuff);
                                }
                            }
                        }
                        myList = FlexObject.getFlexFile(myAssignments);
                        createdFile = createFile(outputFileName, myList, append);
                        break;
                    }
                case ("Assignment Scores"):
                    {
                        List<FlexAssignmentScore> myAssignmentsScores = new List<FlexAssignmentScore>();
                        foreach (UserClass user in users)
                        {
                            // Only users with a studentId are treated as students here.
                            if (user.studentId != null)
                            {
                                var userMembership = requestAll(url + "/learn/api/public/v1/users/" + user.id + "/courses", "UserMembershipClass").Cast<LearnQueryExecuter.UserMembershipClass>().ToList();
                                foreach (UserMembershipClass membership in userMembership)
                                {
                                    String organizationid = "";
                                    // Here the organization id is the second '-' segment of the
                                    // course id, e.g. "X-12-A" gives "12", unlike the '_' rule in
                                    // the Courses and Assignments cases.
                                    if (membership.courseId.Contains("-"))
                                    {
                                        organizationid = membership.courseId.Split('-')[1];
                                    }
                                    var allEntries = requestAll(url + "/learn/api/public/v1/courses/" + membership.courseId + "/gradebook/users/" + user.id, "GradebookAssignmentsClass").Cast<LearnQueryExecuter.GradebookAssignmentsClass>().ToList();
                                    foreach (GradebookAssignmentsClass a in allEntries)
                                    {
                                        FlexAssignmentScore myFlexEntry = new FlexAssignmentScore();
                                        myFlexEntry.organizationid = organizationid;
                                        myFlexEntry.assignmentid = a.columnId;
                                        myFlexEntry.sectionid = membership.courseId;
                                        // The internal user id from the membership, not the user's
                                        // studentId field.
                                        myFlexEntry.studentid = membership.userId;
                                        // Rounded to two places before conversion to text: 87.456
                                        // gives "87.46". An absent score is 0 and gives "0".
                                        myFlexEntry.points = Math.Round(a.score, 2).ToString();
                                        myFlexEntry.grade = a.text;
                                        myAssignmentsScores.Add(myFlexEntry);
                                    }
                                }
                            }
                        }
                        myList = FlexObject.getFlexFile(myAssignmentsScores);
                        createdFile = createFile(outputFileName, myList, append);
                        break;
                    }
                default:
                    break;
            }
            // Holds "" when name matched no case.
            return createdFile;
        }
    }
}
