/*
 * Pulls roster data from the REST service at a given host and writes it out as flex files. The
 * constructor obtains a bearer token once, and every request made afterwards shares that token and
 * the base url. executeQuery maps a short query name to an endpoint and hands it to
 * getAllResponses. getAllResponses pages through the results on up to ten concurrent threads and
 * yields batches of deserialized objects. executeQueryAndCreateFile first loads every org into a
 * lookup, then turns each batch of students, courses, sections or enrolments into flex rows and
 * passes them to createFile batch by batch.
 */
using DataLinkSharedClasses;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Reflection;


namespace DataLinkSharedClasses
{
    public class OneRosterExecuter : QueryExecuter
    {
        /// <summary>
        /// Holds the bearer token from the constructor, or the sentinel text that testConnection
        /// checks for when no token came back.
        /// </summary>
        private string token;
        /// <summary>
        /// Base host URL; the token and endpoint paths are appended to it.
        /// </summary>
        private string url;

        /// <summary>
        /// Requests a token with a password grant. It sends client_id and client_secret as username
        /// and password in a URL-encoded form body, then keeps the access_token field of the JSON
        /// reply.
        /// </summary>
        public OneRosterExecuter(string host, string client_id, string client_secret)
        {
            url = host;
            string param = "grant_type=password";
            param += "&username=" + OAuth.UrlEncode(client_id);
            param += "&password=" + OAuth.UrlEncode(client_secret);

            string response = OAuth.getOauth2Token(host + "/token", client_id, client_secret, param);

            Dictionary<string, string> jsonResponse = deserializeJson<Dictionary<string, string>>(response);
            // Error text that is not JSON (no answer from the host) leaves token null too.
            if (jsonResponse != null)
                jsonResponse.TryGetValue("access_token", out token);
            // TryGetValue sets token to null when the key is missing, so a reply without
            // access_token also ends at the sentinel here.
            if (token == null)
            {
                token = "No token recieved";
            }
        }

        /// <summary>
        /// Reports only whether the constructor obtained a token; it sends no request of its own.
        /// </summary>
        public override void testConnection()
        {
            if(token != "No token recieved")
                log.writeLog("Authenticaiton successful");
            else
                log.writeLog("There was an error recieving the access token");
        }

        /// <summary>
        /// This is an iterator, so nothing is fetched until enumeration starts. Each item is one
        /// batch list from getAllResponses, typed as object.
        /// </summary>
        public override IEnumerable<object> executeQuery(string query, bool sisCentral = false)
        {
            string specific = "";
           
            // An unrecognised query leaves specific empty, so the bare host URL is fetched.
            switch (query)
            {
                case "student":
                    specific = "/learningdata/v1/students";
                    break;
                case "course":
                    specific = "/learningdata/v1/courses";
                    break;
                case "section":
                    specific = "/learningdata/v1/classes";
                    break;
                case "schedule":
                    specific = "/learningdata/v1/enrollments";
                    break;

            }

            // getAllResponses clears and reuses the same list after each yield, so a caller must
            // finish with a batch before moving to the next.
            foreach (List<Object> response in getAllResponses(url + specific))
                yield return response;
        }

        /// <summary>
        /// Converts every active record of the named kind into flex rows and writes them batch by
        /// batch. Returns the message from the last createFile call, or OK if createFile never ran,
        /// as with an unknown name.
        /// </summary>
        public override string executeQueryAndCreateFile(string name, string value, string outputFileName)
        {
            List<Object> flexObjects = new List<dynamic>();

            string errorMsg = "OK";
            // Passed as false only to the first createFile call of a run; it becomes true after
            // that call, so every later batch passes true.
            bool hasBeenWritten = false;
            // Runs before the switch, so every call, even one with an unknown name, downloads all
            // orgs first.
            Dictionary<string, OneRosterDataObjects.Org> orgDict = getOrgDict(url);
            switch (name)
            {
                case "Student":
                    foreach (List<Object> response in executeQuery("student", false))
                    {
                        // Copies the batch out of the shared list, which getAllResponses clears
                        // once the loop asks for the next batch.
                        List<OneRosterDataObjects.User> students = response.Cast<OneRosterDataObjects.User>().ToList();
                        foreach (OneRosterDataObjects.User student in students)
                        {
                            if (student.status != "active")
                                continue;
                            if (student.orgs == null)
                                continue;
                            // One row per org: a student listed under two orgs yields two rows
                            // with the same student fields.
                            foreach (OneRosterDataObjects.Org org in student.orgs)
                            {
                                // The dictionary indexer throws KeyNotFoundException if the orgs
                                // endpoint did not return this sourcedId; the same holds for the
                                // course, section and schedule lookups below.
                                OneRosterDataObjects.Org fullOrg = orgDict[org.sourcedId];
                                FlexObject.FlexStudent store = new FlexObject.FlexStudent();
                                store.organizationinternalID = org.sourcedId;
                                store.organizationid = fullOrg.identifier.ToString();
                                store.studentid = student.userId;
                                store.studentinternalID = student.sourcedId;
                                store.firstName = student.givenName;
                                store.lastName = student.familyName;
                                store.emailAddresses.Add("primary", new List<string>() { student.email });
                                store.phoneNumbers.Add("primary", new List<string>() { student.phone });
                                store.webLoginID = student.username;

                                // The sourcedId is stored both as studentinternalID and in extras.
                                store.extras["sourcedId"] = student.sourcedId;

                                flexObjects.Add(store);
                            }
                        }
                        // Student and course batches are written even when every record was
                        // skipped. Sections and schedules below check Count first.
                        errorMsg = createFile(outputFileName, FlexObject.getFlexFile(flexObjects), hasBeenWritten);
                        flexObjects.Clear();
                        if (!hasBeenWritten) hasBeenWritten = true;
                    }
                    break;
                case "Course":
                      foreach (List<Object> response in executeQuery("course", false))
                      {
                          List<OneRosterDataObjects.Course> courses = response.Cast<OneRosterDataObjects.Course>().ToList();
                          foreach(OneRosterDataObjects.Course course in courses)
                          {
                              OneRosterDataObjects.Org org;
                              FlexObject.FlexCourse store = new FlexObject.FlexCourse();
                              // store is built before the filters but is added only when the
                              // course passes both checks.
                              if (course.status != "active")
                                  continue;
                              if (course.org == null)
                                  continue;

                              // The course's org is looked up through orgDict to get the org
                              // identifier for the row.
                              org = orgDict[course.org.sourcedId];
                              store.organizationinternalID = org.sourcedId;
                              store.organizationid = org.identifier.ToString();
                              store.name = course.title;
                              // courseid takes the course code, whereas sections below refer to
                              // their course by its sourcedId.
                              store.courseid = course.courseCode;

                              store.extras["sourcedId"] = course.sourcedId;
                              flexObjects.Add(store);
                          }
                          errorMsg = createFile(outputFileName, FlexObject.getFlexFile(flexObjects), hasBeenWritten);
                          flexObjects.Clear();
                          if (!hasBeenWritten) hasBeenWritten = true;
                      }

                    break;
                case "Section":
                    foreach (List<Object> response in executeQuery("section", false))
                    {
                        List<OneRosterDataObjects.Class> sections = response.Cast<OneRosterDataObjects.Class>().ToList();
                        foreach (OneRosterDataObjects.Class section in sections)
                        {
                            if (section.status != "active")
                                continue;

                            FlexObject.FlexSection store = new FlexObject.FlexSection();

                            // Sections take their org from school, not from an orgs list.
                            OneRosterDataObjects.Org org = orgDict[section.school.sourcedId];
                            store.organizationinternalID = org.sourcedId;
                            store.organizationid = org.identifier.ToString();
                            store.courseid = section.course.sourcedId;
                            store.sectionid = section.sourcedId;
                            store.room = section.location;

                            flexObjects.Add(store);
                        }

                        // Only non-empty batches reach createFile, so hasBeenWritten stays false
                        // until the first batch that contains an active section.
                        if (flexObjects.Count > 0)
                        {
                            errorMsg = createFile(outputFileName, FlexObject.getFlexFile(flexObjects), hasBeenWritten);
                            flexObjects.Clear();
                            if (!hasBeenWritten) hasBeenWritten = true;
                        }
                    }

                    break;
                case "Schedule":
                    foreach (List<Object> response in executeQuery("schedule", false))
                    {
                        List<OneRosterDataObjects.Enrollment> scheduleRows = response.Cast<OneRosterDataObjects.Enrollment>().ToList();
                        foreach (OneRosterDataObjects.Enrollment scheduleRow in scheduleRows)
                        {
                            // Keeps only active student enrolments that name a class; enrolments
                            // with any other role are dropped.
                            if (scheduleRow.status != "active" || scheduleRow.role != "student" || scheduleRow.@class == null)
                                continue;
                            
                            FlexObject.FlexSchedule store = new FlexObject.FlexSchedule();

                            OneRosterDataObjects.Org org = orgDict[scheduleRow.school.sourcedId];
                            store.organizationid = org.identifier.ToString();
                            store.organizationinternalID = org.sourcedId;

                            store.studentinternalID = scheduleRow.user.sourcedId;
                            // Links student and section by sourcedId. These are the values the
                            // student export keeps as studentinternalID and the section export
                            // keeps as sectionid.
                            store.sectioninternalID = scheduleRow.@class.sourcedId;

                            flexObjects.Add(store);
                        }
                        if (flexObjects.Count > 0)
                        {
                            errorMsg = createFile(outputFileName, FlexObject.getFlexFile(flexObjects), hasBeenWritten);
                            flexObjects.Clear();
                            if (!hasBeenWritten) hasBeenWritten = true;
                        }
                    }
                    break;
                default:
                    break;
            }
            return errorMsg;
        }

        /// <summary>
        /// Fetches every page of an endpoint at limit 1000. Yields the collected objects in batches
        /// of at least 10000, then a final batch with whatever remains.
        /// </summary>
        private IEnumerable<List<Object>> getAllResponses(string url)
        {         
            List<Object> objects = new List<dynamic>();
            int offset = 0;
            // The page size here must match the 1000 offset step below.
            string specificUrl = url + "?limit=1000";

            APIRequest request = new APIRequest(specificUrl, token);
            // Runs on the calling thread, so totalCount is known before any other page is queued.
            request.sendRequest();
            log.writeLog("Total objects:" + request.totalCount);

            objects.AddRange(request.getResponses());

            Queue<APIRequest> requestsToSend = new Queue<APIRequest>();
            // With 1000 or fewer objects the first page holds everything and no more requests are
            // made. A missing count header converts to 0 and has the same effect.
            if (request.totalCount > 1000)
            {
                // offset is checked before it grows, so the last queued offset is the first
                // multiple of 1000 at or above totalCount. For 2500, the queued offsets are 1000,
                // 2000 and 3000.
                while(offset < request.totalCount)
                {
                    offset += 1000;
                    APIRequest newRequest = new APIRequest(specificUrl + "&offset=" + offset, token);
                    requestsToSend.Enqueue(newRequest);
                }
            }

            List<APIRequest> finishedRequests = new List<APIRequest>();
            List<APIRequest> runningRequests = new List<APIRequest>();
            while (true)
            {
                // Tops the running set up to ten from the queue, starting each sendRequest on its
                // own thread.
                while(requestsToSend.Count > 0 && runningRequests.Count < 10)
                {
                    request = requestsToSend.Dequeue();
                    System.Threading.Thread newThread = new System.Threading.Thread(request.sendRequest);
                    newThread.Start();
                    runningRequests.Add(request);
                }
                foreach(APIRequest running in runningRequests)
                {
                    // An empty result means the request is still running. sendRequest sets result
                    // on failure too, so a failed request also counts as finished, and
                    // getResponses then throws for it.
                    if(running.result != "")
                    {
                        finishedRequests.Add(running);
                        objects.AddRange(running.getResponses());
                    }
                }
                // Drops the finished requests; the loop polls again straight away until each
                // thread has set its result.
                runningRequests = runningRequests.Except(finishedRequests).ToList();


                // Checked once per polling round, so a batch can exceed 10000 by whatever the last
                // round added.
                if(objects.Count >= 10000)
                {
                    log.writeLog("Returning " + objects.Count + " objects");
                    yield return objects;
                    objects.Clear();
                }
                // Ends only when nothing is queued or running.
                if (runningRequests.Count == 0 && requestsToSend.Count == 0)
                    break;

                // Clears this round's finished requests so the next round starts with an empty
                // list.
                finishedRequests.Clear();
            }

            log.writeLog("Returning " + objects.Count + " objects");

            // This final batch is empty when the last round had just yielded and cleared a 10000
            // batch.
            yield return objects;
        }

        /// <summary>
        /// Builds a sourcedId-to-Org lookup from all orgs; a repeated sourcedId keeps the last one
        /// seen. The cast throws if the endpoint returns another object type.
        /// </summary>
        private Dictionary<string, OneRosterDataObjects.Org> getOrgDict(String url)
        {
            Dictionary<string, OneRosterDataObjects.Org> orgDict = new Dictionary<string, OneRosterDataObjects.Org>();
            foreach (List<object> orgs in getAllResponses(url + "/learningdata/v1/orgs"))
            {
                foreach (object org in orgs)
                {
                    OneRosterDataObjects.Org store = (OneRosterDataObjects.Org) org;
                    orgDict[store.sourcedId] = store;
                }
            }
            return orgDict;
        }

        /// <summary>
        /// Works like getOrgDict but for academic sessions from the terms endpoint, keyed by
        /// sourcedId.
        /// </summary>
        private Dictionary<string, OneRosterDataObjects.AcademicSession> getTermDict(String url)
        {
            Dictionary<string, OneRosterDataObjects.AcademicSession> termDict = new Dictionary<string, OneRosterDataObjects.AcademicSession>();
            foreach (List<object> terms in getAllResponses(url + "/learningdata/v1/terms"))
            {
                foreach (object term in terms)
                {
                    OneRosterDataObjects.AcademicSession store = (OneRosterDataObjects.AcademicSession)term;
                    termDict[store.sourcedId] = store;
                }
            }
            return termDict;
        }

        /// <summary>
        /// One GET request whose body, total count and completion state are read by
        /// getAllResponses. result stays empty until sendRequest finishes, which is how the polling
        /// loop tells running requests from finished ones.
        /// </summary>
        private class APIRequest
        {
            public string result { get; set; }
            public string url { get; set; }
            public int totalCount { get; set; }
            private HttpWebRequest request;

            public APIRequest(string u, string token)
            {
                url = u;
                // The request is built here but not sent; sendRequest sends it, either directly or
                // on a worker thread.
                request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                request.Headers.Add("Authorization", "Bearer " + token);
                // With KeepAlive false, the connection closes after each request.
                request.KeepAlive = false;
                result = "";
            }

            /// <summary>
            /// Fills result with the body, or with error text on failure. totalCount is set only on
            /// success, so it stays 0 after an error.
            /// </summary>
            public void sendRequest()
            {
                DataLinkLogger logger = new DataLinkLogger();
                HttpWebResponse response;
                try
                {
                    response = (HttpWebResponse)request.GetResponse();
                    // The body is decoded as UTF-8, as the server sends its JSON.
                    using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        result = reader.ReadToEnd();
                    }
                    totalCount = Convert.ToInt32(response.Headers["x-total-count"]);
                }
                catch (WebException e)
                {
                    // An HTTP error brings a response with a status and a body; a network failure
                    // has no response at all.
                    response = (HttpWebResponse)e.Response;
                    if (response == null)
                    {
                        result = e.Message;
                        return;
                    }
                    using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        result = "Error getting the JSON: " +
                       "Status:" + response.StatusCode +
                       " Body:" + reader.ReadToEnd();
                    }
                }
                // Reached on success and on HTTP errors; the no-response path returns before it.
                response.Dispose();
            }

            /// <summary>
            /// Deserializes the page and flattens every non-null property except pagingInfo into
            /// one list. This lets the same code serve whichever endpoint was called without
            /// knowing which property it filled.
            /// </summary>
            public List<object> getResponses()
            {
                List<object> objects = new List<object>();
                OneRosterDataObjects.RootObject page = deserializeJson<OneRosterDataObjects.RootObject>(result);
                // Error text (an HTTP error's status and body, or a network error's message) is
                // not JSON: the request fails with that text.
                if (page == null)
                    throw new WebException(result);
                
                PropertyInfo[] properties = page.GetType().GetProperties();
                foreach(PropertyInfo property in properties)
                {
                    if (property.Name != "pagingInfo")
                    {
                        if (property.GetValue(page) != null)
                        {
                            // The cast to IEnumerable<object> works for lists of reference types;
                            // a non-null property that is not such a sequence throws
                            // InvalidCastException.
                            objects.AddRange((IEnumerable<object>)property.GetValue(page));
                        }
                    }
                }
                
                return objects;
            }
        }
    }
}
