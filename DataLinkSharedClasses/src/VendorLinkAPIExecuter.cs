/*
 * Exports school data from the VendorLink web service as flat rows. The constructor sets the base
 * URL and an OAuth client-credentials token. Requests then go out singly through requestAll or in
 * parallel through ThreadedSender, their JSON is deserialized into the VendorLinkObjects shapes,
 * and executeQuery maps those into rows that executeQueryAndCreateFile passes to createFile. Most
 * exports first map each SIS school RefId to its LocalId, gather lists school by school, index
 * them by RefId and join them while building rows. The base URL and credentials are static and
 * shared by all instances, while the executer and its sender keep separate tokens.
 */
namespace DataLinkSharedClasses
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Threading;
    using Newtonsoft.Json;

    /// <summary>
    /// Export executer for the VendorLink web service. Every query fetches JSON pages, deserializes
    /// them into the nested VendorLinkObjects types and maps them into flat export rows.
    /// </summary>
    internal class VendorLinkAPIExecuter : QueryExecuter
    {
        /// <summary>
        /// Created once in the constructor with the token of that moment and reused by the course
        /// and attendancecodes exports. URLs from both go through this one queue, and each
        /// sendQueue call drains whatever is queued when it starts.
        /// </summary>
        public ThreadedSender sender;
        /// <summary>
        /// Bearer token sent by requestAll. The constructor and GetNewToken are the only writers.
        /// After a failed constructor login it holds the placeholder text that testConnection
        /// compares against, and requestAll sends that text as the bearer value.
        /// </summary>
        private string token;
        /// <summary>
        /// Static, so every instance shares the base URL that the most recently built executer set.
        /// </summary>
        private static string url;
        /// <summary>
        /// A second executer built with other credentials replaces these values for every instance,
        /// including any sender created earlier, because its refreshes read them here.
        /// </summary>
        public static string clientId { get; set; }

        /// <summary>
        /// Paired with clientId in every token request made by the executer and by ThreadedSender.
        /// </summary>
        public static string clientSecret { get; set; }

        /// <summary>
        /// Path segment of every gradebook-service URL, as in url + "/GBService/" + districtId +
        /// "/School". None of the SisService calls include it.
        /// </summary>
        public string districtId { get; set; }

        /// <summary>
        /// Receives the constructor's token, which can be null. GetNewToken writes only the private
        /// token, so this property does not follow later refreshes.
        /// </summary>
        public string newToken { get; set; }

        /// <summary>
        /// Replaces the bearer token used by requestAll. If the token call returns the error text,
        /// the previous token stays in place.
        /// </summary>
        public void GetNewToken()
        {
            // The returned text is compared, ignoring case, against the fixed error text. Any
            // other text is treated as a JSON object whose values are read as strings.
            var response = OAuth.getVendorLinkToken("https://auth.progressbook.com/auth/connect/token", clientId, clientSecret, "grant_type=client_credentials&scope=vendorlink");
            if (response.ToLower() != "error getting the json")
            {
                Dictionary<string, string> values = JsonConvert.DeserializeObject<Dictionary<string, string>>(response);
                // TryGetValue writes null into the out field when the key is missing. A success
                // response without access_token therefore clears the token instead of keeping the
                // old one.
                values.TryGetValue("access_token", out this.token);
            }
        }

        /// <summary>
        /// One GET request. A null result means the request has not finished yet; any result,
        /// including an empty body or error text, means it has.
        /// </summary>
        private class APIRequest
        {
            /// <summary>
            /// Built in the constructor, so the URL, method and headers are fixed before any thread
            /// runs the request.
            /// </summary>
            private HttpWebRequest request;

            /// <summary>
            /// Written once by sendRequest, with the body on success or error text on failure.
            /// sendQueue polls it from another thread, and requestAll reads it after the inline
            /// call returns.
            /// </summary>
            public string result { get; set; }

            /// <summary>
            /// Kept for reference only. The request object is already built from this value in the
            /// constructor, so changing it later has no effect on what is sent.
            /// </summary>
            public string url { get; set; }

            public APIRequest(string u, string token)
            {
                this.url = u;
                // WebRequest.Create throws UriFormatException for a malformed URL. That happens
                // here on the caller's thread, before any worker thread starts, and sendRequest's
                // WebException handler never sees it.
                this.request = (HttpWebRequest)WebRequest.Create(this.url);
                this.request.Method = "GET";
                // Every call carries the token that was current when the request was built, so a
                // refresh only affects requests created after it.
                this.request.Headers.Add("Authorization", "Bearer " + token);
                this.request.Headers.Add("Ocp-Apim-Subscription-Key", "YOUR_SUBSCRIPTION_KEY");
                // Each request opens its own connection instead of reusing a pooled one.
                this.request.KeepAlive = false;
                // Null is the "pending" marker that sendQueue polls for, so it must be
                // set before the thread starts.
                this.result = null;
            }

            /// <summary>
            /// Runs on its own thread when sent through ThreadedSender, and inline when called from
            /// requestAll.
            /// </summary>
            public void sendRequest()
            {
                // Written to only in the HTTP-error branch, where it records the server's error
                // text.
                DataLinkLogger logger = new DataLinkLogger();
                HttpWebResponse response;
                try
                {
                    // GetResponse throws WebException for non-success HTTP statuses as well as for
                    // network failures, so only a success status reaches the read below.
                    response = (HttpWebResponse)this.request.GetResponse();
                    // The body is UTF-8 JSON.
                    using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        // ReadToEnd holds the whole body in memory as one string, so a
                        // district-wide list is buffered in full before any parsing starts.
                        this.result = reader.ReadToEnd();
                    }
                }
                catch (WebException ex)
                {
                    // With an HTTP status the server's body is kept in the error text. Without a
                    // response, such as a DNS or connect failure, only the exception message is
                    // kept. Either way the result is set, so the request counts as finished.
                    response = (HttpWebResponse)ex.Response;
                    if (response == null)
                    {
                        // The return skips the dispose below because no response object exists.
                        this.result = ex.Message;
                        return;
                    }

                    using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        // Example: a 404 reply with body "x" produces " Error getting the JSON:
                        // Status:NotFound Body:x". The text starts with a space and carries the
                        // enum name of the status, not its number.
                        this.result = " Error getting the JSON: Status:" + response.StatusCode + " Body:" + reader.ReadToEnd();
                    }

                    // Only this branch logs. Connect failures return above without logging, and
                    // successful calls write nothing.
                    logger.writeLog("result: " + this.result);
                }

                // On the success path this releases the response read above. On the HTTP-error
                // path it releases the response taken from the exception.
                response.Dispose();
                GC.Collect();
            }
        }

        /// <summary>
        /// Sends a queue of URLs on parallel threads and gathers the raw response bodies. It holds
        /// its own copy of the token and refreshes it independently of the executer.
        /// </summary>
        public class ThreadedSender
        {
            public bool done;
            /// <summary>
            /// Starts as the executer's constructor token, possibly null, and changes only through
            /// this class's GetNewToken during sendQueue.
            /// </summary>
            private string token;

            /// <summary>
            /// Callers enqueue URLs here and then call sendQueue, which drains the queue.
            /// </summary>
            public Queue<string> urlsToSend { get; set; }

            /// <summary>
            /// Entries are appended in completion order, not queue order, so the callers below
            /// treat them as an unordered batch.
            /// </summary>
            public List<string> responses { get; set; }

            /// <summary>
            /// Both the queue and the response list start empty. A null token is accepted, and
            /// "Bearer " + null concatenates to "Bearer " with nothing after it until the first
            /// refresh.
            /// </summary>
            public ThreadedSender(string t)
            {
                this.token = t;
                this.urlsToSend = new Queue<string>();
                this.done = false;
                this.responses = new List<string>();
            }

            /// <summary>
            /// Refreshes only this sender's token, using the executer's static client credentials.
            /// </summary>
            public void GetNewToken()
            {
                // Same token request as the executer's GetNewToken, but the result goes into this
                // sender's token only, so requestAll keeps using the executer's own token.
                var response = OAuth.getVendorLinkToken("https://auth.progressbook.com/auth/connect/token", VendorLinkAPIExecuter.clientId, VendorLinkAPIExecuter.clientSecret, "grant_type=client_credentials&scope=vendorlink");
                if (response.ToLower() != "error getting the json")
                {
                    Dictionary<string, string> values = JsonConvert.DeserializeObject<Dictionary<string, string>>(response);
                    // As in the executer, a response with no access_token key sets this sender's
                    // token to null.
                    values.TryGetValue("access_token", out this.token);
                }
            }

            /// <summary>
            /// Busy-polls until every queued URL has a finished result, starting at most one new
            /// request per pass. Example: 25 URLs run with up to 11 in flight, and the loop returns
            /// once all 25 have landed in removeRequests.
            /// </summary>
            public List<string> sendQueue()
            {
                DataLinkLogger logger = new DataLinkLogger();
                // Requests that were started and whose results have not yet been collected. The
                // cap below keeps it at 11 or fewer.
                List<VendorLinkAPIExecuter.APIRequest> requestsToFinish = new List<VendorLinkAPIExecuter.APIRequest>();
                // Every request whose result was collected during this call. It is never cleared
                // inside the call, so its count rises to originalCount and serves as the
                // completion counter.
                List<VendorLinkAPIExecuter.APIRequest> removeRequests = new List<VendorLinkAPIExecuter.APIRequest>();
                // The loop's exit test compares collected results against this starting count, so
                // URLs must not be enqueued while the loop is running.
                int originalCount = this.urlsToSend.Count();
                // Each call returns the responses of its own queue only.
                this.responses = new List<string>();
                // Each pass starts at most one request, then sweeps the in-flight list for
                // finished ones, then tests for completion. Example with 3 URLs: the first three
                // passes start one request each, and the loop ends on the pass where the third
                // result is collected. An empty queue ends on the first pass, because 0 collected
                // equals 0 queued.
                while (true)
                {
                    // Caps in-flight requests at 11 and starts one per loop pass.
                    if (requestsToFinish.Count < 11 && this.urlsToSend.Count > 0)
                    {
                        // The token is refreshed whenever the remaining count is a multiple of
                        // 1000, and that includes the first pass. Example: 2500 queued refreshes
                        // at 2000 and 1000 remaining; 3000 queued refreshes at 3000, 2000 and
                        // 1000.
                        if (this.urlsToSend.Count % 1000 == 0)
                        {
                            logger.writeLog(this.urlsToSend.Count().ToString() + " Requests left to send.");
                            // The refresh is synchronous, so the loop starts no request and
                            // collects no result while the token call runs.
                            this.GetNewToken();
                        }

                        string u = this.urlsToSend.Dequeue();
                        // The request captures the token current at this pass. Requests started
                        // before a refresh finish with the old token.
                        VendorLinkAPIExecuter.APIRequest r = new VendorLinkAPIExecuter.APIRequest(u, this.token);
                        // One new thread per URL. Nothing joins it, because completion is detected
                        // through result, and the thread ends when sendRequest returns.
                        Thread thread = new Thread(r.sendRequest);
                        thread.Start();
                        requestsToFinish.Add(r);
                    }

                    foreach (VendorLinkAPIExecuter.APIRequest req in requestsToFinish)
                    {
                        // A non-null result marks completion. A finished request leaves
                        // requestsToFinish on the same pass, so its result is added to responses
                        // exactly once.
                        if (req.result != null)
                        {
                            this.responses.Add(req.result);
                            removeRequests.Add(req);
                        }
                    }

                    // Except compares by reference and also removes duplicates, which is fine here
                    // because every APIRequest is a distinct object.
                    requestsToFinish = Enumerable.ToList(Enumerable.Except(requestsToFinish, removeRequests));

                    // The run is complete only when nothing is queued, nothing is in flight, and
                    // every original URL has produced a collected result.
                    if (requestsToFinish.Count == 0 && this.urlsToSend.Count == 0 && removeRequests.Count() == originalCount)
                    {
                        logger.writeLog("returning " + this.responses.Count().ToString() + " responses");
                        break;
                    }

                    if (requestsToFinish.Count == 0 && this.urlsToSend.Count == 0 && !(removeRequests.Count() == originalCount))
                    {
                        logger.writeLog("This meets the fail condition");
                    }
                }

                // The returned list is the object stored in responses. The next call assigns a new
                // list instead of clearing this one, so a list returned earlier keeps its
                // contents.
                return this.responses;
            }
        }

        /// <summary>
        /// JSON shapes returned by the SIS and gradebook endpoints. Property names must match the
        /// JSON keys, because Newtonsoft binds them by name.
        /// </summary>
        public class VendorLinkObjects
        {
            /// <summary>
            /// Type and value pair for an extra identifier. StudentPersonal and Staff carry lists
            /// of these.
            /// </summary>
            public class OtherIdList
            {
                public string Type { get; set; }

                public string Value { get; set; }
            }

            /// <summary>
            /// School record from the gradebook service. createGBOrgDict keys these by SchoolID,
            /// and the section and schedule exports write SchoolShortName as the organization id.
            /// </summary>
            public class GradebookSchool
            {
                public int SchoolID { get; set; }

                public string DistrictSchoolID { get; set; }

                public string SchoolName { get; set; }

                public string SchoolShortName { get; set; }

                public int Active { get; set; }

                public string Address { get; set; }

                public string City { get; set; }

                public string State { get; set; }

                public string ZIP { get; set; }

                public string PhoneNumber { get; set; }

                public string PrincipalName { get; set; }

                public string ExternalRefId { get; set; }
            }

            /// <summary>
            /// Shared by students, contacts, staff and LEA contacts. The exports read FirstName and
            /// LastName, and for students and staff also MiddleName.
            /// </summary>
            public class Name
            {
                public string Type { get; set; }

                public string Prefix { get; set; }

                public string LastName { get; set; }

                public string FirstName { get; set; }

                public string MiddleName { get; set; }

                public string Suffix { get; set; }

                public string PreferredName { get; set; }

                public string SortName { get; set; }

                public string FullName { get; set; }
            }

            /// <summary>
            /// OtherCodeList and Proportion are typed object, so Newtonsoft stores whatever JSON
            /// appears there without a fixed shape.
            /// </summary>
            public class RaceList
            {
                public string Code { get; set; }

                public object OtherCodeList { get; set; }

                public object Proportion { get; set; }
            }

            public class OtherCodeList
            {
                public string Codeset { get; set; }

                public string Value { get; set; }
            }

            /// <summary>
            /// Code is an int here, while most codes in these shapes are strings. OtherCodeList
            /// holds the alternative codesets.
            /// </summary>
            public class EnglishProficiency
            {
                public int Code { get; set; }

                public List<OtherCodeList> OtherCodeList { get; set; }
            }

            /// <summary>
            /// Same two fields as OtherCodeList. LanguageList uses this one.
            /// </summary>
            public class OtherCodeList2
            {
                public string Codeset { get; set; }

                public string Value { get; set; }
            }

            /// <summary>
            /// The student export reads Code from the entry whose LanguageType matches the type it
            /// looks for, and maps the code "und" to "eng".
            /// </summary>
            public class LanguageList
            {
                public string Code { get; set; }

                public List<OtherCodeList2> OtherCodeList { get; set; }

                public string LanguageType { get; set; }

                public object Dialect { get; set; }
            }

            /// <summary>
            /// BirthDate is a string here and is parsed with DateTime.TryParse by the student
            /// export. Gender is compared against "F" and "female".
            /// </summary>
            public class Demographics
            {
                public List<RaceList> RaceList { get; set; }

                public string HispanicLatino { get; set; }

                public string Gender { get; set; }

                public string BirthDate { get; set; }

                public object PlaceOfBirth { get; set; }

                public string CountryOfBirth { get; set; }

                public string CitizenshipStatus { get; set; }

                public EnglishProficiency EnglishProficiency { get; set; }

                public List<LanguageList> LanguageList { get; set; }
            }

            /// <summary>
            /// Only Line1 and Line2 are read by the exports. The split street parts are
            /// deserialized but not copied into rows.
            /// </summary>
            public class Street
            {
                public string Line1 { get; set; }

                public string Line2 { get; set; }

                public string Line3 { get; set; }

                public string Complex { get; set; }

                public string StreetNumber { get; set; }

                public string StreetPrefix { get; set; }

                public string StreetName { get; set; }

                public string StreetType { get; set; }

                public object StreetSuffix { get; set; }

                public object ApartmentType { get; set; }

                public object ApartmentNumberPrefix { get; set; }

                public object ApartmentNumber { get; set; }

                public object ApartmentNumberSuffix { get; set; }
            }

            /// <summary>
            /// Type carries the address type code that the student, parent and staff exports filter
            /// on. The organization export takes the first address regardless of type.
            /// </summary>
            public class Address
            {
                public Street Street { get; set; }

                public string City { get; set; }

                public object County { get; set; }

                public string StateProvince { get; set; }

                public string Country { get; set; }

                public string PostalCode { get; set; }

                public object GridLocation { get; set; }

                public string Type { get; set; }
            }

            /// <summary>
            /// Type holds the string code that getPhoneNumbers and the parent export switch on, and
            /// Number is copied as given.
            /// </summary>
            public class PhoneNumberList
            {
                public string Type { get; set; }

                public string Number { get; set; }

                public object Extension { get; set; }

                public object ContactStartTime { get; set; }

                public object ContactEndTime { get; set; }

                public object CarrierName { get; set; }

                public string ListedStatus { get; set; }
            }

            /// <summary>
            /// Codeset and value pair used inside EntryType.
            /// </summary>
            public class OtherCode
            {
                public string Codeset { get; set; }

                public string Value { get; set; }
            }

            /// <summary>
            /// Same fields as OtherCode. GradeLevel uses this one.
            /// </summary>
            public class OtherCode2
            {
                public string Codeset { get; set; }

                public string Value { get; set; }
            }

            public class MostRecent
            {
                public string SchoolLocalId { get; set; }

                public object HomeroomLocalId { get; set; }

                public GradeLevel GradeLevel { get; set; }
            }

            public class OtherCodeList3
            {
                public string Codeset { get; set; }

                public string Value { get; set; }
            }

            /// <summary>
            /// Generic code and name element attached to several SIS records. Text is typed object,
            /// so any JSON value is accepted there.
            /// </summary>
            public class SifExtendedElement
            {
                public string Code { get; set; }

                public List<OtherCodeList3> OtherCodeList { get; set; }

                public string Name { get; set; }

                public object Text { get; set; }
            }

            /// <summary>
            /// Ids here are plain strings. The daily export matches SchoolId against the school
            /// RefIds in orgDict, AttendanceCodeId against code RefIds and AbsenceReasonId against
            /// reason RefIds. Date stays a string until the export parses it.
            /// </summary>
            public class StudentDailyAttendance
            {
                public string AbsenceLevelName { get; set; }

                public string AbsenceDailyId { get; set; }

                public string StudentId { get; set; }

                public string SchoolId { get; set; }

                public string SchoolYearId { get; set; }

                public string Date { get; set; }

                public string SchoolYear { get; set; }

                public string AttendanceCodeId { get; set; }

                public object TimeIn { get; set; }

                public object TimeOut { get; set; }

                public object AttendanceNote { get; set; }

                public string AbsenceReasonId { get; set; }

                public string AbsenceNoteId { get; set; }

                public List<SifExtendedElement> SifExtendedElements { get; set; }
            }

            /// <summary>
            /// Unlike the daily record, the code arrives as a nested AttendanceCodes object instead
            /// of an id string. The school and student are referenced through their RefId fields.
            /// </summary>
            public class StudentPeriodAttendance
            {
                public string RefId { get; set; }

                public string StudentPersonalRefId { get; set; }

                public string SchoolInfoRefId { get; set; }

                public string Date { get; set; }

                public string SectionInfoRefId { get; set; }

                public string TimetablePeriod { get; set; }

                public AttendanceCodes AttendanceCode { get; set; }

                public string AttendanceComment { get; set; }

                public string AbsenceReasonRefId { get; set; }

                public string AbsenceNoteRefId { get; set; }

                public List<SifExtendedElement> SifExtendedElements { get; set; }
            }

            /// <summary>
            /// A reason-code shape. The attendance exports read the AbsenceReasonCode endpoint
            /// through AttendanceReasons instead, and from it they take only RefId and Description.
            /// </summary>
            public class AbsenceReason
            {
                public string RefId { get; set; }

                public string SchoolInfoRefId { get; set; }

                public string SchoolYear { get; set; }

                public string AbsenceReasonCode { get; set; }

                public string AbsenceReasonName { get; set; }

                public string Description { get; set; }

                public object OtherCodeList { get; set; }

                public bool UsedForDaily { get; set; }

                public bool UsedForPeriod { get; set; }

            }


            /// <summary>
            /// Attendance code record. The exports read RefId as the dictionary key,
            /// SchoolInfoRefId for the school, AttendanceCode as the category and Description as
            /// the description.
            /// </summary>
            public class AttendanceCodes
            {
                public string RefId { get; set; }

                public string SchoolInfoRefId { get; set; }

                public string AttendanceCode { get; set; }

                public string AttendanceType { get; set; }

                public string AttendanceStatus { get; set; }

                public string Description { get; set; }

                public string UsedForDailyAttendance { get; set; }

                public string UsedForPeriodAttendance { get; set; }

                public List<SifExtendedElement> SifExtendedElements { get; set; }

                // The period attendance export looks a record's code up by its ToString(): the code's RefId.
                public override string ToString() { return this.RefId; }
            }


            /// <summary>
            /// The daily and period exports index these by RefId and export Description as the
            /// reason text.
            /// </summary>
            public class AttendanceReasons
            {
                public string RefId { get; set; }

                public string SchoolInfoRefId { get; set; }

                public string SchoolYear { get; set; }

                public string AttendanceReasonCode { get; set; }

                public string AttendanceReasonName { get; set; }

                public string Description { get; set; }

                public bool UsedForDaily { get; set; }

                public bool UsedForPeriod { get; set; }

            }

            /// <summary>
            /// Gradebook teacher. The section export skips entries whose Active is not 1 and
            /// exports DistrictStaffID. TeacherID is the gradebook id used in class_v2 requests and
            /// matched against ClassTeacher.
            /// </summary>
            public class Teacher
            {
                public int TeacherID { get; set; }

                public string FirstName { get; set; }

                public string MidName { get; set; }

                public string LastName { get; set; }

                public int Active { get; set; }

                public bool DisabledInd { get; set; }

                public string DistrictStaffID { get; set; }

                public bool PADistrictAuthorInd { get; set; }

                public bool PASchoolAuthorInd { get; set; }

                public int SchoolID { get; set; }

                public string SchoolName { get; set; }

                public string SchoolShortName { get; set; }

                public string ExternalRefId { get; set; }

                public string Role { get; set; }

                public string ClassAlias { get; set; }
            }

            /// <summary>
            /// Links a teacher to a class_v2 record. Role "Primary" together with a matching
            /// TeacherID decides which teacher's listing produces the section row.
            /// </summary>
            public class ClassTeacher
            {
                public int TeacherID { get; set; }

                public string Role { get; set; }

                public string ClassAlias { get; set; }
            }

            /// <summary>
            /// Main SIS student shape. RefId joins it to enrollments, snapshots and the language
            /// map, and LocalId becomes the exported studentid.
            /// </summary>
            public class StudentPersonal
            {
                public string RefId { get; set; }

                public object AlertMessages { get; set; }

                public object MedicalAlertMessages { get; set; }

                public string LocalId { get; set; }

                public string StateProvinceId { get; set; }

                public List<OtherIdList> OtherIdList { get; set; }

                public Name Name { get; set; }

                public Demographics Demographics { get; set; }

                public List<Address> AddressList { get; set; }

                public List<PhoneNumberList> PhoneNumberList { get; set; }

                public List<EmailList> EmailList { get; set; }

                public string ProjectedGraduationYear { get; set; }

                public object OnTimeGraduationYear { get; set; }

                public MostRecent MostRecent { get; set; }

                public string IDEA { get; set; }

                public string Migrant { get; set; }

                public string EconomicDisadvantage { get; set; }

                public string Homeless { get; set; }

                public string Section504 { get; set; }

                public List<SifExtendedElement> SifExtendedElements { get; set; }

                public string SnapshotSchoolLocalId { get; set; }

                public object SnapshotOtherGradeLevelCodeStateProvince { get; set; }

                public object SnapshotOtherGradeLevelCodeLocal { get; set; }

                public object SnapshotOtherGradeLevelCodeText { get; set; }
            }

            /// <summary>
            /// Each contact record carries one StudentPersonalRefId, and the parent export writes
            /// one row per qualifying record. A person linked to two students therefore appears in
            /// two records and two rows.
            /// </summary>
            public class StudentContact
            {
                public string RefId { get; set; }

                public string StudentPersonalRefId { get; set; }

                public Name Name { get; set; }

                public List<Address> AddressList { get; set; }

                public List<PhoneNumberList> PhoneNumberList { get; set; }

                public List<EmailList> EmailList { get; set; }

                public ContactFlags ContactFlags { get; set; }

                public string ContactTypeCode { get; set; }

                public string ContactTypeName { get; set; }

                public string Occupation { get; set; }

                public string PlaceOfEmployment { get; set; }

                public string PrimaryLanguage { get; set; }

                public string ContactComments { get; set; }

                public string RelationshipComments { get; set; }

                public string CustodyTypeCode { get; set; }

                public string CustodyTypeName { get; set; }

                public string LastModifiedDate { get; set; }
            }

            /// <summary>
            /// All flags are strings. The parent export tests ParentLegalGuardian for the exact
            /// value "Yes", so "yes" or "true" does not qualify.
            /// </summary>
            public class ContactFlags
            {
                public string ParentLegalGuardian { get; set; }

                public string LivesWith { get; set; }

                public string EmergencyContact { get; set; }

                public string PrimaryCareProvider { get; set; }

                public string CopiedOnCorrespondence { get; set; }

                public string WillingToVolunteer { get; set; }

                public string Medical { get; set; }

                public string AuthorizedToPickup { get; set; }

                public string AvailableAtWork { get; set; }

                public string MigrantWorker { get; set; }

                public string SameAsStudentAddress { get; set; }
            }

            /// <summary>
            /// The exports lowercase Type, using it either as the email key or comparing it with
            /// "primary".
            /// </summary>
            public class EmailList
            {
                public string Type { get; set; }

                public string Value { get; set; }
            }

            /// <summary>
            /// CourseCredits is a double and is exported through ToString. DistrictCourseCode
            /// becomes the course id, and SchoolInfoRefId selects the school.
            /// </summary>
            public class Course
            {
                public string RefId { get; set; }

                public string SchoolInfoRefId { get; set; }

                public string SchoolYear { get; set; }

                public string CourseCode { get; set; }

                public string StateCourseCode { get; set; }

                public string DistrictCourseCode { get; set; }

                public string CourseTitle { get; set; }

                public string Description { get; set; }

                public double CourseCredits { get; set; }

                public string CoreAcademicCourse { get; set; }

                public string Department { get; set; }

                public string DualCredit { get; set; }

                public string CTEConcentrator { get; set; }
            }

            /// <summary>
            /// Envelope used by every endpoint here: a count plus a result list. A result of null
            /// is possible and is checked in most callers.
            /// </summary>
            public class RootObject<T>
            {
                public int count { get; set; }

                public List<T> result { get; set; }
            }

            /// <summary>
            /// District, school and year ids with a list of code types, the same fields as
            /// StudentStatusCodes.
            /// </summary>
            public class Result
            {
                public string DistrictId { get; set; }

                public string SchoolId { get; set; }

                public string SchoolYearId { get; set; }

                public List<CodeType> CodeTypes { get; set; }
            }

            /// <summary>
            /// District record from the District endpoint. createOrgDict and the organization
            /// export read only the first record, and from it only RefId.
            /// </summary>
            public class Organization
            {
                public string RefId { get; set; }

                public string LocalId { get; set; }

                public string StateProvinceId { get; set; }

                public string LeaName { get; set; }

                public string LeaUrl { get; set; }

                public EducationAgencyType EducationAgencyType { get; set; }

                public List<LeaContact> LeaContact { get; set; }

                public List<PhoneNumber> PhoneNumber { get; set; }

                public List<Address> Address { get; set; }

                public GradeLevels GradeLevels { get; set; }

                public string OperationalStatus { get; set; }
            }

            public class EducationAgencyType
            {
                public string Code { get; set; }

                public object OtherCodeList { get; set; }
            }

            public class LeaContact
            {
                public string PublishInDirectory { get; set; }

                public Contact Contact { get; set; }
            }

            public class Contact
            {
                public Name Name { get; set; }

                public object PositionTitle { get; set; }

                public object Role { get; set; }

                public object Address { get; set; }

                public object Email { get; set; }

                public object PhoneNumber { get; set; }
            }

            public class PhoneNumber
            {
                public string Type { get; set; }

                public string Number { get; set; }

                public object Extension { get; set; }

                public object ContactStartTime { get; set; }

                public object ContactEndTime { get; set; }

                public object CarrierName { get; set; }

                public string ListedStatus { get; set; }
            }

            /// <summary>
            /// Code is numeric, with alternative codesets in OtherCode.
            /// </summary>
            public class EntryType
            {
                public int Code { get; set; }

                public List<OtherCode> OtherCode { get; set; }
            }

            public class Homeroom
            {
                public string SIF_RefObject { get; set; }

                public string Value { get; set; }
            }

            public class Counselor
            {
                public string SIF_RefObject { get; set; }

                public string Value { get; set; }
            }

            public class ExitType
            {
                public string Code { get; set; }

                public List<OtherCodeList> OtherCodeList { get; set; }
            }

            /// <summary>
            /// Links a student to a school for a time frame. The student and parent exports filter
            /// on TimeFrame, key by StudentPersonalRefId, and take SchoolInfoRefId and GradeLevel
            /// from the kept record.
            /// </summary>
            public class StudentSchoolEnrollment
            {
                public string RefId { get; set; }

                public string StudentPersonalRefId { get; set; }

                public string SchoolInfoRefId { get; set; }

                public string MembershipType { get; set; }

                public string TimeFrame { get; set; }

                public string SchoolYear { get; set; }

                /// <summary>
                /// Non-nullable DateTime, so a missing or null date in the JSON becomes
                /// DateTime.MinValue.
                /// </summary>
                public DateTime EntryDate { get; set; }

                public EntryType EntryType { get; set; }

                public GradeLevel GradeLevel { get; set; }

                public Homeroom Homeroom { get; set; }

                public Counselor Counselor { get; set; }

                public DateTime ExitDate { get; set; }

                public ExitType ExitType { get; set; }

                /// <summary>
                /// Nullable, so a JSON null stays null instead of failing to convert.
                /// </summary>
                public decimal? Fte { get; set; }

                public string FtptStatus { get; set; }
            }

            public class PrincipalInfo
            {
                public string ContactName { get; set; }
            }

            /// <summary>
            /// SIS staff record. The staff export keys these by RefId and exports LocalId as
            /// teacherid.
            /// </summary>
            public class Staff
            {
                public string RefId { get; set; }

                public string LocalId { get; set; }

                public string StateProvinceId { get; set; }

                public List<OtherIdList> OtherIdList { get; set; }

                public Name Name { get; set; }

                public List<Address> AddressList { get; set; }

                public List<PhoneNumberList> PhoneNumberList { get; set; }

                public List<EmailList> EmailList { get; set; }

                public string LastModifiedDate { get; set; }
            }

            /// <summary>
            /// Per-student record from StudentSnapshot_v2. The student export reads
            /// StudentPersonalId, SchoolYear, the two effective dates and
            /// SchoolEnrollment.StudentStatusCode to decide who is active.
            /// </summary>
            public class Snapshot
            {
                public string StudentPersonalId { get; set; }

                public string SchoolYearId { get; set; }

                public string SchoolYear { get; set; }

                public string StudentNumber { get; set; }

                public string StateProvinceId { get; set; }

                public StudentName StudentName { get; set; }

                public Address Address { get; set; }

                public string StateStudentId { get; set; }

                public bool RaceWhite { get; set; }

                public bool RaceBlack { get; set; }

                public bool RaceAsian { get; set; }

                public bool RaceAmericanIndian { get; set; }

                public bool RacePacificIslander { get; set; }

                public string GenderCode { get; set; }

                public DateTime BirthDate { get; set; }

                public object OnTimeGraduationYear { get; set; }

                public object DiplomaDate { get; set; }

                public string DiplomaTypeCode { get; set; }

                public SchoolEnrollment SchoolEnrollment { get; set; }

                public string DisabilityConditionCode { get; set; }

                public string HispanicLatinoCode { get; set; }

                public string MigrantStatusCode { get; set; }

                public string DisadvantagementCode { get; set; }

                public string HomelessStatusCode { get; set; }

                public string Section504PlanCode { get; set; }

                public string CTEProgramOfConcentrationCode { get; set; }

                public string ImmigrantStatusCode { get; set; }

                public string StudentFreeLunchStatusId { get; set; }

                public object ProgramCode { get; set; }

                public string IRNDistrictOfResidenceId { get; set; }

                public string DistrictOfResidenceName { get; set; }

                /// <summary>
                /// A snapshot qualifies when this date or FSEffectiveDate is on or before today. An
                /// absent date stays at DateTime.MinValue and therefore always passes that test.
                /// </summary>
                public DateTime FDEffectiveDate { get; set; }

                public DateTime FSEffectiveDate { get; set; }

                public DateTime SchoolYearStartDate { get; set; }

                public DateTime SchoolYearStopDate { get; set; }

                public string HomeSchoolIRN { get; set; }

                public string HomeSchoolName { get; set; }

                public bool IsPrimary { get; set; }
            }

            /// <summary>
            /// District, school and year with grouped status codes. Each CodeType names a group and
            /// holds Code2 entries.
            /// </summary>
            public class StudentStatusCodes
            {
                public string DistrictId { get; set; }

                public string SchoolId { get; set; }

                public string SchoolYearId { get; set; }

                public List<CodeType> CodeTypes { get; set; }

            }

            public class CodeType
            {
                public string CodeTypeName { get; set; }

                public List<Code2> Codes { get; set; }
            }

            /// <summary>
            /// One status code with its id, code, name and description. Other carries an
            /// OverallStudentStatus text.
            /// </summary>
            public class Code2
            {
                public string CodeId { get; set; }

                public string Code { get; set; }

                public string Name { get; set; }

                public string Description { get; set; }

                public Other Other { get; set; }
            }

            public class Other
            {
                public string OverallStudentStatus { get; set; }
            }

            /// <summary>
            /// The snapshot's enrollment block. Its StudentStatusCode is what the student export
            /// writes into the statusCode extra.
            /// </summary>
            public class SchoolEnrollment
            {
                public string StudentSchoolEnrollmentId { get; set; }

                public string SchoolName { get; set; }

                public string SchoolCode { get; set; }

                public string SchoolIRNId { get; set; }

                public string StudentStatusCode { get; set; }

                public string GradeLevelCode { get; set; }

                public string HomeroomId { get; set; }

                public string HomeroomCode { get; set; }

                public string TermName { get; set; }

                public string FullYearEnrollment { get; set; }

                public DateTime EnrollmentAdmissionDate { get; set; }

                public DateTime EnrollmentWithdrawalDate { get; set; }

                public string WithDrawCodeId { get; set; }
            }

            public class StudentName
            {
                public object Prefix { get; set; }

                public string FirstName { get; set; }

                public string MiddleName { get; set; }

                public string LastName { get; set; }

                public object Suffix { get; set; }

                public object PreferredName { get; set; }
            }

            /// <summary>
            /// Code is what the student export writes as gradeLevel. OtherCode holds alternative
            /// codes.
            /// </summary>
            public class GradeLevel
            {
                public string Code { get; set; }

                public List<OtherCode2> OtherCode { get; set; }
            }

            public class GradeLevels
            {
                public List<GradeLevel> GradeLevel { get; set; }
            }

            /// <summary>
            /// School record from SchoolInfo. createOrgDict maps RefId to LocalId, and the
            /// organization export reads SchoolName and the first Address.
            /// </summary>
            public class SchoolInfo
            {
                public string RefId { get; set; }

                public string LocalId { get; set; }

                public string StateProvinceId { get; set; }

                public string SchoolName { get; set; }

                public string LeaInfoRefId { get; set; }

                public object SchoolUrl { get; set; }

                public PrincipalInfo PrincipalInfo { get; set; }

                public List<Address> Address { get; set; }

                public List<PhoneNumberList> PhoneNumberList { get; set; }

                public GradeLevels GradeLevels { get; set; }

                public string OperationalStatus { get; set; }

                public string ActiveSchoolYear { get; set; }

                public List<SifExtendedElement> SifExtendedElements { get; set; }
            }

            /// <summary>
            /// Active is a nullable bool here but an int in ClassV2, so the two shapes treat that
            /// field differently.
            /// </summary>
            public class Class
            {
                public string DistrictCourseID { get; set; }

                public string CourseName { get; set; }

                public object GradingScaleMethodCd { get; set; }

                public bool? Active { get; set; }

                public bool AttendanceAuditInd { get; set; }

                public string ExternalRefId { get; set; }

                public int SchoolID { get; set; }

                public int ClassID { get; set; }

                public int CourseID { get; set; }

                public string SectionDescr { get; set; }
            }

            /// <summary>
            /// Result of the class_v2 request. The section export reads Teachers, the first
            /// ReportingPeriodMeetingTimes group, ClassID, DistrictCourseID and SchoolID.
            /// </summary>
            public class ClassV2
            {
                public DateTime RequestedDate { get; set; }

                public string DistrictCourseID { get; set; }

                public string CourseName { get; set; }

                public string GradingScaleMethodCd { get; set; }

                public int Active { get; set; }

                public bool AttendanceAuditInd { get; set; }

                public string CourseExternalRefId { get; set; }

                public List<ClassTeacher> Teachers { get; set; }

                public List<ReportingPeriodMeetingTime> ReportingPeriodMeetingTimes { get; set; }

                public int SchoolID { get; set; }

                public int ClassID { get; set; }

                public int CourseID { get; set; }

                public string SectionDescr { get; set; }
            }

            public class ReportingPeriodMeetingTime
            {
                public List<ReportingPeriod> ReportingPeriods { get; set; }
            }

            /// <summary>
            /// A period with its room and day-by-day meeting times. ParsePeriod reads only the
            /// entries whose Day is "M".
            /// </summary>
            public class ReportingPeriod
            {
                public string Name { get; set; }

                public string Room { get; set; }

                public List<MeetingTime> MeetingTimes { get; set; }
            }

            public class MeetingTime
            {
                public string Day { get; set; }

                public string Period { get; set; }
            }

            /// <summary>
            /// One class from ClassEnrollment_v2 together with its students. The schedule export
            /// writes one row per active student, keyed by ClassID and the gradebook SchoolID.
            /// </summary>
            public class Enrollment
            {
                public DateTime RequestedDate { get; set; }

                public string CourseName { get; set; }

                public List<Student> Students { get; set; }

                public List<Teacher> Teachers { get; set; }

                public List<ReportingPeriodMeetingTime> ReportingPeriodMeetingTimes { get; set; }

                public int SchoolID { get; set; }

                public int ClassID { get; set; }

                public int CourseID { get; set; }

                public string SectionDescr { get; set; }
            }

            /// <summary>
            /// ExternalRefId is exported with hyphens removed as the student's internal id, and an
            /// Active of 0 keeps the student out of the schedule rows.
            /// </summary>
            public class Student
            {
                public int StudentID { get; set; }

                public int SchoolID { get; set; }

                public string FirstName { get; set; }

                public string MidName { get; set; }

                public string LastName { get; set; }

                public string Gender { get; set; }

                public int GradeLevelID { get; set; }

                public string EnrollmentStatusCd { get; set; }

                public string DateOfBirth { get; set; }

                public string ExternalRefId { get; set; }

                public int Active { get; set; }

                public string GradeLevelDescr { get; set; }
            }

            /// <summary>
            /// Gradebook assignment shape. AssignmentDate and IssuedDate stay strings, and the
            /// point value and weight are doubles.
            /// </summary>
            public class Assignment
            {
                public int AssignmentID { get; set; }

                public int SchoolID { get; set; }

                public int ClassID { get; set; }

                public int CourseID { get; set; }

                public string SectionDescr { get; set; }

                public string CourseName { get; set; }

                public int TeacherID { get; set; }

                public int MarkTypeID { get; set; }

                public int RubricID { get; set; }

                public int AssessmentID { get; set; }

                public string AssignmentDescr { get; set; }

                public string AssignmentComments { get; set; }

                public string AssignmentSeqName { get; set; }

                public double AssignmentPointValue { get; set; }

                public double AssignmentWeightAmt { get; set; }

                public int AssignmentTypeID { get; set; }

                public string AssignmentTypeName { get; set; }

                public string AssignmentTypeAbbrev { get; set; }

                public string AssignmentDate { get; set; }

                public string IssuedDate { get; set; }

                public bool PublishToWebInd { get; set; }

                public bool PublishToHWInd { get; set; }

                public bool ExcludeMarkInd { get; set; }

                public bool FloatingInd { get; set; }

                public object SaveToAssignmentBank { get; set; }
            }

            /// <summary>
            /// One student's mark on one assignment. Mark is a string, so letter and numeric marks
            /// are both kept as text.
            /// </summary>
            public class AssignmentScore
            {
                public int AssignmentID { get; set; }

                public int CourseID { get; set; }

                public string SectionDescr { get; set; }

                public string CourseName { get; set; }

                public int TeacherID { get; set; }

                public int MarkTypeID { get; set; }

                public int RubricID { get; set; }

                public string AssignmentDescr { get; set; }

                public string FirstName { get; set; }

                public string LastName { get; set; }

                public string AssignmentComments { get; set; }

                public string AssignmentSeqName { get; set; }

                public double AssignmentPointValue { get; set; }

                public double AssignmentWeightAmt { get; set; }

                public int AssignmentTypeID { get; set; }

                public string AssignmentTypeName { get; set; }

                public string AssignmentTypeAbbrev { get; set; }

                public string IssueDate { get; set; }

                public int SchoolID { get; set; }

                public int ClassID { get; set; }

                public int AssessmentID { get; set; }

                public int StudentID { get; set; }

                public string Mark { get; set; }

                public string MarkComment { get; set; }

                public string AssignmentDate { get; set; }

                public bool ExcludeInd { get; set; }

                public bool MissingInd { get; set; }

                public bool LateInd { get; set; }
            }
        }

        public VendorLinkAPIExecuter(string host, string client_id, string client_secret, string district)
        {
            string[] components = host.Split('/');
            // Needs at least three '/'-separated parts. A host with no scheme, such as
            // "h.example", throws an index exception.
            url = components[0] + "/" + components[1] + "/" + components[2] + "/VendorLink";
            // The credentials are static so ThreadedSender.GetNewToken can reach them without a
            // reference to this instance.
            clientId = client_id;
            clientSecret = client_secret;
            // Used only in gradebook URLs. The SIS calls find the district through the District
            // endpoint instead.
            this.districtId = district;

            // The first token is fetched here, so building an executer makes a network call. A
            // reply that is neither the error text nor valid JSON makes DeserializeObject throw
            // from the constructor.
            string response = OAuth.getVendorLinkToken("https://auth.progressbook.com/auth/connect/token", client_id, client_secret, "grant_type=client_credentials&scope=vendorlink");
            // As in GetNewToken, the error text is not deserialized and the token stays null.
            if (response.ToLower() != "error getting the json")
            {
                Dictionary<string, string> values = JsonConvert.DeserializeObject<Dictionary<string, string>>(response);
                values.TryGetValue("access_token", out this.token);
            }

            // The sender and newToken receive the raw token before the null placeholder below is
            // applied, so they can hold null.
            this.sender = new ThreadedSender(this.token);
            // Copies the token before the placeholder replaces a null, so this property stays null
            // when the placeholder is used.
            this.newToken = this.token;

            if (this.token == null)
            {
                // testConnection detects a failed login by comparing against this exact string, so
                // both must stay identical.
                this.token = "No token recieved";
            }
        }

        /// <summary>
        /// No connection is held open, because each APIRequest opens and closes its own. Both
        /// methods are therefore empty.
        /// </summary>
        public override void closeConnection()
        {
        }

        public override void openConnection()
        {
        }

        public override void testConnection()
        {
            // Only inspects the token captured at construction and sends no request, so a valid
            // token paired with a wrong base URL still logs success.
            if (this.token == "No token recieved")
            {
                log.writeLog("Error: Didn't recieve token. Check client Id, client secret, and URL");
            }
            else
            {
                log.writeLog("Connection is working");
            }
        }

        /// <summary>
        /// Single blocking GET on the caller's thread. pageSize is not used in the request. A
        /// refresh happens only when refreshToken is true.
        /// </summary>
        public string requestAll(string fullUrl, int pageSize = 500000, bool refreshToken = false)
        {
            if (refreshToken)
            {
                this.GetNewToken();
            }

            // Uses this executer's token, not the sender's, so a refresh done inside sendQueue
            // does not reach these calls.
            VendorLinkAPIExecuter.APIRequest request = new VendorLinkAPIExecuter.APIRequest(fullUrl, this.token);

            // Runs inline, so the caller blocks until the whole body is read. On failure, result
            // holds the error text built in sendRequest.
            request.sendRequest();
            // Returns either the JSON body or an error string, and callers pass both to the
            // deserializer.
            return request.result;
        }

        /// <summary>
        /// Maps each school's RefId to its LocalId for the first district returned. Most exports
        /// use it to turn SIS school ids into export organization ids.
        /// </summary>
        private Dictionary<string, string> createOrgDict()
        {
            // Both requests here use the executer's current token without refreshing it.
            string response = this.requestAll(url + "/SisService/District", pageSize: 500000, refreshToken: false);
            List<VendorLinkObjects.Organization> districts = deserializeJson<VendorLinkObjects.RootObject<VendorLinkObjects.Organization>>(response).result;

            // Only the first district is used, and an empty district list throws here.
            VendorLinkObjects.Organization district = districts.First();
            string districtRefId = district.RefId;

            // Lists the schools that belong to the chosen district's RefId.
            response = this.requestAll(url + "/SisService/SchoolInfo?leaOrSchoolInfoRefId=" + districtRefId, pageSize: 500000, refreshToken: false);
            List<VendorLinkObjects.SchoolInfo> schools = deserializeJson<VendorLinkObjects.RootObject<VendorLinkObjects.SchoolInfo>>(response).result;

            Dictionary<string, string> schoolInfoIdDict = new Dictionary<string, string>();

            foreach (var orga in schools)
            {
                // When a RefId repeats, the first school's LocalId is kept.
                if (!schoolInfoIdDict.ContainsKey(orga.RefId)) 
                {
                    schoolInfoIdDict[orga.RefId] = orga.LocalId;
                }
            }

            // Example: schools with RefId A and LocalId 101, and RefId B and LocalId 102, give {A:
            // 101, B: 102}. Exports then look up a record's school RefId and write 101 or 102 as
            // organizationid.
            return schoolInfoIdDict;
        }

        /// <summary>
        /// Gradebook schools keyed by the SchoolID number as a string. The first occurrence of an
        /// id wins.
        /// </summary>
        private Dictionary<string, VendorLinkObjects.GradebookSchool> createGBOrgDict()
        {
            Dictionary<string, VendorLinkObjects.GradebookSchool> gbSchoolDict = new Dictionary<string, VendorLinkObjects.GradebookSchool>();

            // The gradebook school list is addressed by the configured district id, not by the SIS
            // district RefId.
            string gbResponse = this.requestAll(url + "/GBService/" + this.districtId + "/School", pageSize: 500000, refreshToken: false);
            List<VendorLinkObjects.GradebookSchool> schools = deserializeJson<VendorLinkObjects.RootObject<VendorLinkObjects.GradebookSchool>>(gbResponse).result;
            foreach (VendorLinkObjects.GradebookSchool school in schools)
            {
                // Example: two records with SchoolID 7 keep the first. The key is the text "7",
                // because callers look schools up with SchoolID.ToString().
                if (gbSchoolDict.ContainsKey(school.SchoolID.ToString()))
                {
                    continue;
                }
                else
                {
                    gbSchoolDict[school.SchoolID.ToString()] = school;
                }
            }

            return gbSchoolDict;
        }

        /// <summary>
        /// Returns the period from the Monday meeting time. When Monday appears more than once the
        /// last one wins, and it returns "" when there is no Monday entry.
        /// </summary>
        private string ParsePeriod(VendorLinkObjects.ReportingPeriod reportPeriod)
        {
            string period = "";
            // Example: meeting times M/1, T/2, M/3 give "3", and T/2 on its own gives "".
            foreach (var meetingTime in reportPeriod.MeetingTimes)
            {
                if (meetingTime.Day == "M")
                {
                    period = meetingTime.Period;
                }
            }

            return period;
        }

        /// <summary>
        /// Runs one export query. This is an iterator, so nothing, not even the org lookup, runs
        /// until the caller enumerates it, and it yields exactly one list.
        /// </summary>
        public override IEnumerable<object> executeQuery(string query, bool sisCentral = false)
        {
            // Stays empty unless a case assigns a built list, so an unmatched query or a
            // sisCentral break yields an empty list.
            List<object> values = new List<object>();

            // Runs for every query, so even organization and schedule make the District and
            // SchoolInfo calls first.
            Dictionary<string, string> orgDict = createOrgDict();

            int targetYear;
            // School-year label is the ending calendar year. July through December points at the
            // next year: in October 2023 the target is 2024, and in March 2024 it is also 2024.
            if (DateTime.Today.Month > 6)
                targetYear = DateTime.Today.Year + 1;
            else
                targetYear = DateTime.Today.Year;
            // Variables declared in one case, such as result, enrollmentDict, attendanceCodeDict
            // and todaysDate, are in scope for the whole switch, which is why later cases assign
            // them without declaring them. Each case assigns them before use.
            switch (query)
            {
                case "organization":
                    // The organization case repeats the District and SchoolInfo requests that
                    // createOrgDict made, because it needs the full SchoolInfo records and not
                    // only the id map.
                    var result = this.requestAll(url + "/SisService/District", 500000, false);
                    log.writeLog(url + "/SisService/District");

                    List<VendorLinkObjects.Organization> districts = deserializeJson<VendorLinkObjects.RootObject<VendorLinkObjects.Organization>>(result).result;

                    // createOrgDict has already taken First of this same list above, so an empty
                    // district list has thrown before this line is reached.
                    VendorLinkObjects.Organization district = districts.First();
                    string districtRefId = district.RefId;

                    result = this.requestAll(url + "/SisService/SchoolInfo?leaOrSchoolInfoRefId=" + districtRefId, 500000, false);
                    List<VendorLinkObjects.SchoolInfo> schools = deserializeJson<VendorLinkObjects.RootObject<VendorLinkObjects.SchoolInfo>>(result).result;
                    // With sisCentral the data is fetched but no rows are built, so the yielded
                    // list is empty.
                    if (sisCentral)
                    {
                        break;
                    }

                    List<FlexObject.FlexOrganization> flexOrgs = new List<FlexObject.FlexOrganization>();
                    foreach (var org in schools)
                    {
                        // The name tests run in order, so "Elementary Middle" becomes ELEMENTARY
                        // and "Junior High" becomes MIDDLE. "jr" matches inside any word
                        // containing those letters, and a name with none of the words leaves the
                        // type as FlexOrganization constructs it.
                        FlexObject.FlexOrganization flexOrg = new FlexObject.FlexOrganization();
                        // The endpoint doesn't provide organization type, we will have to guess based on name
                        if (org.SchoolName.ToLower().Contains("elementary"))
                            flexOrg.type = FlexObject.FlexOrganization.OrganizationTypes.ELEMENTARY;
                        else if (org.SchoolName.ToLower().Contains("middle") || org.SchoolName.ToLower().Contains("junior") || org.SchoolName.ToLower().Contains("jr"))
                            flexOrg.type = FlexObject.FlexOrganization.OrganizationTypes.MIDDLE;
                        else if (org.SchoolName.ToLower().Contains("high"))
                            flexOrg.type = FlexObject.FlexOrganization.OrganizationTypes.HIGH;

                        // Only the first address is exported, and a school with no addresses
                        // throws here.
                        VendorLinkObjects.Address address1 = org.Address.First();

                        // organizationid is the LocalId that the other SIS exports also write, and
                        // organizationinternalID is the RefId those exports use as a lookup key.
                        flexOrg.organizationid = org.LocalId;
                        flexOrg.organizationinternalID = org.RefId;
                        flexOrg.name = org.SchoolName;
                        flexOrg.address1 = address1.Street.Line1;
                        flexOrg.city = address1.City;
                        flexOrg.state = address1.StateProvince;
                        flexOrg.zip = address1.PostalCode;
                        flexOrgs.Add(flexOrg);
                    }
                    values = FlexObject.getFlexFile(flexOrgs);
                    break;
                case "student":
                    // Captured once, so every date test in this case uses the same day even if the
                    // run crosses midnight.
                    DateTime today = DateTime.Today;
                    // Maps a hyphen-free snapshot student id to its status code. It decides which
                    // students are exported and supplies each one's statusCode extra.
                    Dictionary<string, string> activeStudents = new Dictionary<string, string>();

                    List<VendorLinkObjects.StudentSchoolEnrollment> stuEnrollments = new List<VendorLinkObjects.StudentSchoolEnrollment>();

                    // Enrollments are gathered per school. A school that returns no result list is
                    // skipped instead of failing.
                    foreach (KeyValuePair<string, string> kvp in orgDict)
                    {
                        // One enrollment request per school in orgDict, made inline with the
                        // executer's token.
                        result = this.requestAll(url + "/SisService/SchoolEnrollment?leaOrSchoolInfoRefId=" + kvp.Key, pageSize: 500000, refreshToken: false);
                        List<VendorLinkObjects.StudentSchoolEnrollment> subEnrollments = deserializeJson<VendorLinkObjects.RootObject<VendorLinkObjects.StudentSchoolEnrollment>>(result).result;
                        if (subEnrollments != null)
                        {
                            stuEnrollments.AddRange(subEnrollments);
                        }                       
                    }

                    log.writeLog("Found " + stuEnrollments.Count() + " enrollments");

                    Dictionary<string, VendorLinkObjects.StudentSchoolEnrollment> enrollmentDict = new Dictionary<string, VendorLinkObjects.StudentSchoolEnrollment>();
                    foreach (var sse in stuEnrollments)
                    {
                        // Concurrent memberships are excluded. The dictionary is keyed by student,
                        // so when a student has several qualifying enrollments, the last one
                        // returned wins.
                        if ((sse.TimeFrame == "Current" || sse.TimeFrame == "Historical" || sse.TimeFrame == "Future") && (sse.ExitDate.Date <= today || sse.ExitDate != null) && sse.MembershipType != "Concurrent")
                        {
                            enrollmentDict[sse.StudentPersonalRefId] = sse;
                        }
                    }
                        
                    log.writeLog("Found " + enrollmentDict.Count() + " active enrollments");

                    List<VendorLinkObjects.StudentPersonal> fullStudents = new List<VendorLinkObjects.StudentPersonal>();
                    foreach (KeyValuePair<string, string> kvp in orgDict)
                    {
                        // One StudentPersonal request per school. A student returned under two
                        // schools appears twice in fullStudents, which means two snapshot requests
                        // and, when active, two rows.
                        result = this.requestAll(url + "/SisService/StudentPersonal?schoolInfoRefId=" + kvp.Key, 500000, false);
                        List<VendorLinkObjects.StudentPersonal> subStudents = deserializeJson<VendorLinkObjects.RootObject<VendorLinkObjects.StudentPersonal>>(result).result;

                        // As in the enrollment loop, a school that returns no result list is skipped.
                        if (subStudents != null)
                        {
                            fullStudents.AddRange(subStudents);
                        }
                    }

                    // Student RefId to home language code, filled in the same pass that fetches
                    // the snapshots.
                    Dictionary<string, string> langDict = new Dictionary<string, string>();
                    List<VendorLinkObjects.Snapshot> snapList = new List<VendorLinkObjects.Snapshot>();
                    // Counts students processed so that every 100th snapshot request refreshes the
                    // token.
                    int count = 0;
                    foreach (VendorLinkObjects.StudentPersonal student in fullStudents)
                    {
                        count++;
                        // A RefId seen again is not rescanned. A student with Demographics but no
                        // language entry of the wanted type gets no entry and later exports an
                        // empty language.
                        if (!langDict.ContainsKey(student.RefId) && student.Demographics != null)
                        {
                            foreach (var ll in student.Demographics.LanguageList)
                            {
                                // Takes the code of the language entry with this LanguageType. If
                                // several match, the last one wins.
                                if (ll.LanguageType == "Item1037")
                                {
                                    langDict[student.RefId] = ll.Code;
                                }
                            }
                        }

                        // One snapshot request per student, with a token refresh on every 100th.
                        // Example: 250 students refresh at students 100 and 200.
                        if (count % 100 == 0)
                        {
                            // refreshToken true makes requestAll call GetNewToken before building
                            // the request, so the new token is used for this snapshot and for
                            // every later request from this executer.
                            result = this.requestAll(url + "/SisService/StudentSnapshot_v2?studentId=" + student.RefId, 500000, true);
                        }
                        else
                        {
                            result = this.requestAll(url + "/SisService/StudentSnapshot_v2?studentId=" + student.RefId, 500000, false);
                        }

                        // A failed request or one with no result list adds no snapshot for this student.
                        List<VendorLinkObjects.Snapshot> stuSnaps = deserializeJson<VendorLinkObjects.RootObject<VendorLinkObjects.Snapshot>>(result)?.result;

                        if (stuSnaps != null)
                        {
                            snapList.AddRange(stuSnaps);
                        }

                    }


                    foreach (VendorLinkObjects.Snapshot snap in snapList)
                    {

                        // A snapshot counts as active when either effective date has started, its
                        // SchoolYear equals the target year, and it carries an enrollment.
                        if ((snap.FDEffectiveDate <= today || snap.FSEffectiveDate <= today) && targetYear.ToString() == snap.SchoolYear && snap.SchoolEnrollment != null)
                        {
                            // The key is the snapshot's student id with hyphens removed, and the
                            // value is its enrollment status code.
                            activeStudents[snap.StudentPersonalId.Replace("-", "")] = snap.SchoolEnrollment.StudentStatusCode;
                        }
                    }

                    log.writeLog("Number of active students: " + activeStudents.Count);

                    // With sisCentral, the enrollments, students and snapshots are all fetched,
                    // but the yielded list stays empty.
                    if (sisCentral)
                    {
                        break;
                    }

                    List<FlexObject.FlexStudent> flexStudents = new List<FlexObject.FlexStudent>();
                    foreach (var student in fullStudents)
                    {
                        // Only students found in activeStudents become rows, so students without a
                        // qualifying snapshot are dropped.
                        if (!activeStudents.ContainsKey(student.RefId))
                        {
                            continue;
                        }

                        FlexObject.FlexStudent s = new FlexObject.FlexStudent();
                        string currentSchool = null;
                        string activeCode = "";
                        string homeLang = "";
                        VendorLinkObjects.StudentSchoolEnrollment sse;
                        // TryGetValue leaves sse null when the student has no qualifying
                        // enrollment, and the two sse checks below rely on that.
                        enrollmentDict.TryGetValue(student.RefId, out sse);

                        // With no enrollment, the organization id stays null and the grade level
                        // is left unset.
                        if (sse != null)
                        {
                            // currentSchool is set to null when the enrollment's school is not in
                            // orgDict, so such a student exports a null organization id.
                            orgDict.TryGetValue(sse.SchoolInfoRefId, out currentSchool);
                        }

                        if (activeStudents.ContainsKey(student.RefId))
                        {
                            activeStudents.TryGetValue(student.RefId, out activeCode);
                        }

                        if (langDict.ContainsKey(student.RefId))
                        {
                            langDict.TryGetValue(student.RefId, out homeLang);
                        }

                        s.organizationid = currentSchool;
                        // studentid is the SIS LocalId and studentinternalID the RefId, which is
                        // the id the parent and attendance exports use for students.
                        s.studentid = student.LocalId;
                        s.studentinternalID = student.RefId;
                        s.firstName = student.Name.FirstName;
                        s.lastName = student.Name.LastName;
                        s.middleName = student.Name.MiddleName;
                        DateTime bday;
                        // An unparsable or missing birth date leaves DateTime.MinValue.
                        DateTime.TryParse(student.Demographics.BirthDate, out bday);
                        s.birthDate = bday;
                        s.gradYear = student.ProjectedGraduationYear;
                        
                        if (sse != null)
                        {
                            s.gradeLevel = sse.GradeLevel.Code;
                        }

                        foreach (var address in student.AddressList)
                        {
                            // Only these address types are copied. If several match, the last one
                            // overwrites the earlier ones.
                            if (address.Type == "0123" || address.Type == "0765")
                            {
                                s.address1 = address.Street.Line1;
                                s.address2 = address.Street.Line2;
                                s.city = address.City;
                                s.state = address.StateProvince;
                                s.zip = address.PostalCode;
                            }
                        }

                        // Any value other than "F" or "female" in any case, including empty, is
                        // exported as M.
                        if (student.Demographics.Gender == "F" || student.Demographics.Gender.ToLower() == "female")
                            s.gender = FlexObject.Genders.F;
                        else
                            s.gender = FlexObject.Genders.M;

                        // "und" is mapped to "eng". An empty home language passes through
                        // unchanged.
                        if (homeLang == "und")
                        {
                            s.preferredLanguage1ID = "eng";
                        }
                        else
                        {
                            s.preferredLanguage1ID = homeLang;
                        }

                        // Phone numbers go through getPhoneNumbers, so mobile types appear under
                        // both mobile and sms here, and repeated types are kept as lists.
                        s.phoneNumbers = this.getPhoneNumbers(student.PhoneNumberList);
                        
                        // Example: types "Primary" and "primary" both go into the "primary" list,
                        // in the order they appear.
                        foreach (var email in student.EmailList)
                        {
                            // vendorlink uses similar enough  codes for email as flex does, so we can just use the same codes as they use
                           if (!s.emailAddresses.ContainsKey(email.Type.ToLower())) s.emailAddresses[email.Type.ToLower()] = new List<string>();
                            s.emailAddresses[email.Type.ToLower()].Add(email.Value);
                        }

                        // The status code comes from the chosen snapshot and is empty when none
                        // matched.
                        s.extras["statusCode"] = activeCode;
                                
                        flexStudents.Add(s);
                        currentSchool = null;
                        sse = null;
                    }
                    
                    values = FlexObject.getFlexFile(flexStudents);
                    break;
                case "parent":
                    // Rows here are built directly rather than through getFlexFile: a string-array
                    // header followed by one object array per contact.
                    List<object> results = new List<object>();

                    // Rebuilds the same mapping made at the top of executeQuery, which costs two
                    // more requests.
                    orgDict = this.createOrgDict();

                    stuEnrollments = new List<VendorLinkObjects.StudentSchoolEnrollment>();

                    foreach (KeyValuePair<string, string> kvp in orgDict)
                    {
                        result = this.requestAll(url + "/SisService/SchoolEnrollment?leaOrSchoolInfoRefId=" + kvp.Key, 500000, false);
                        List<VendorLinkObjects.StudentSchoolEnrollment> subEnrollments = deserializeJson<VendorLinkObjects.RootObject<VendorLinkObjects.StudentSchoolEnrollment>>(result).result;
                        if (subEnrollments != null)
                        {
                            stuEnrollments.AddRange(subEnrollments);
                        }
                    }

                    enrollmentDict = new Dictionary<string, VendorLinkObjects.StudentSchoolEnrollment>();
                    foreach (var sse in stuEnrollments)
                    {
                        // Unlike the student export, concurrent enrollments are kept here. The last
                        // enrollment per student still wins.
                        if (sse.TimeFrame == "Current" || sse.TimeFrame == "Historical" || sse.TimeFrame == "Future")
                            enrollmentDict[sse.StudentPersonalRefId] = sse;
                    }

                    List<VendorLinkObjects.StudentContact> fullContact = new List<VendorLinkObjects.StudentContact>();
                    foreach (KeyValuePair<string, string> kvp in orgDict)
                    {
                        // Contacts are fetched per school, so a contact returned under two schools
                        // is listed twice and produces two rows.
                        result = this.requestAll(url + "/SisService/Contact?leaOrSchoolInfoRefId=" + kvp.Key, 500000, false);
                        List<VendorLinkObjects.StudentContact> stuContacts = deserializeJson<VendorLinkObjects.RootObject<VendorLinkObjects.StudentContact>>(result).result;
                        if (stuContacts != null)
                        {
                            fullContact.AddRange(stuContacts);
                        }
                    }

                    // With sisCentral, the enrollments and contacts are fetched, and the yielded
                    // list is empty.
                    if (sisCentral)
                    {
                        break;
                    }

                    // The header row must list columns in the same order as the object arrays
                    // added below.
                    results.Add(new[] { "organizationid", "studentid", "parentid", "lastName", "firstName", "preferredLanguage1ID", "address1", "city", "state", "zip", "emailAddress", "primaryphoneNumber", "alternatephoneNumber", "mobilephoneNumber", "smsNumber", "workphoneNumber" });

                    foreach (VendorLinkObjects.StudentContact parent in fullContact)
                    {
                        // Checked before the flag test below, which reads ParentLegalGuardian
                        // through this object.
                        if (parent.ContactFlags == null)
                        {
                            continue;
                        }

                        // Only contacts flagged exactly "Yes" as parent or legal guardian are
                        // exported. Contacts with no flags are skipped.
                        if (parent.ContactFlags.ParentLegalGuardian != "Yes")
                        {
                            continue;
                        }

                        FlexObject.FlexParent flexParent = new FlexObject.FlexParent();

                        string currentSchool = null;
                        VendorLinkObjects.StudentSchoolEnrollment sse;
                        enrollmentDict.TryGetValue(parent.StudentPersonalRefId, out sse);

                        // The organization id rules differ here. No enrollment gives an empty
                        // string, while an enrollment whose school is missing from orgDict gives
                        // null through TryGetValue.
                        if (sse != null)
                        {
                            orgDict.TryGetValue(sse.SchoolInfoRefId, out currentSchool);
                        }
                        else
                            currentSchool = "";

                        string address = "";
                        string city = "";
                        string state = "";
                        string zip = "";

                        foreach (var add in parent.AddressList)
                        {
                            // Same address types as the student export. The last matching address
                            // wins, and the street line is copied only when present.
                            if (add.Type == "0123" || add.Type == "0765")
                            {
                                    if (add.Street != null)
                                    {
                                        address = add.Street.Line1;
                                    }

                                city = add.City;
                                state = add.StateProvince;
                                zip = add.PostalCode;
                            }
                        }

                        string primaryPhone = "";
                        string alternatePhone = "";
                        string mobilePhone = "";
                        string smsPhone = "";
                        string workPhone = "";

                        // One number per column, where a later number of the same type overwrites
                        // an earlier one. Unlike getPhoneNumbers, mobile numbers are not also
                        // copied into sms here.
                        foreach (var phoneNum in parent.PhoneNumberList)
                        {
                            switch (phoneNum.Type)
                            {
                                case "0096":
                                    primaryPhone = phoneNum.Number;
                                    break;
                                case "0350":
                                    alternatePhone = phoneNum.Number;
                                    break;
                                case "0351": case "0353": case "0354":
                                    mobilePhone = phoneNum.Number;
                                    break;
                                case "0352":
                                    smsPhone = phoneNum.Number;
                                    break;
                                case "0355": case "0356": case "0357":
                                    workPhone = phoneNum.Number;
                                    break;
                            }
                        }

                        string emailAddress = "";
                        foreach (VendorLinkObjects.EmailList email in parent.EmailList)
                        {
                            // Takes the first email typed "primary", ignoring case, and stops
                            // there.
                            if (email.Type.ToLower() == "primary")
                            {
                                emailAddress = email.Value;
                                break;
                            }
                        }

                        // The studentid column carries the student's RefId, not a LocalId.
                        results.Add(new object[] { currentSchool, parent.StudentPersonalRefId, parent.RefId, parent.Name.LastName, parent.Name.FirstName, parent.PrimaryLanguage, address, city, state, zip, emailAddress, primaryPhone, alternatePhone, mobilePhone, smsPhone, workPhone });

                        currentSchool = null;
                        sse = null;
                    }
                    
                    // values holds the header plus the data rows, so the output's first row is the
                    // header even when no contact qualifies.
                    values = results;
                    break;
                case "staff":

                    // As in the parent case, the org map is rebuilt, which costs two more
                    // requests.
                    orgDict = this.createOrgDict();

                    // Went with the sisservice endpoint because I'm not 100% sure the gradebook endpoint actually provides all staff
                    Dictionary<string, Tuple<VendorLinkObjects.Staff, string>> staffDict = new Dictionary<string, Tuple<VendorLinkObjects.Staff, string>>(); // refId mapping to object, schoolInfoId
                    // Staff are keyed by RefId, so a person listed under several schools keeps
                    // only the last school seen.
                    foreach (KeyValuePair<string, string> kvp in orgDict)
                    {
                        result = this.requestAll(url + "/SisService/Staff?leaOrSchoolInfoRefId=" + kvp.Key, 500000, false);
                        List<VendorLinkObjects.Staff> staff = deserializeJson<VendorLinkObjects.RootObject<VendorLinkObjects.Staff>>(result).result;
                        if (staff == null)
                        {
                            continue;
                        }

                        foreach (VendorLinkObjects.Staff st in staff)
                        {
                            // Example: staff X returned for school A and then for school B is
                            // stored with B and exported under B's LocalId.
                            staffDict[st.RefId] = new Tuple<VendorLinkObjects.Staff, string>(st, kvp.Key);
                        }
                    }

                    // The same staff can appear multiple times under both staff endpoint and teacher endpoint
                    List<string> matchedTeachers = new List<string>();

                    // With sisCentral, the staff lists are fetched and nothing is exported.
                    if (sisCentral)
                    {
                        break;
                    }

                    List<FlexObject.FlexStaff> flexStaffList = new List<FlexObject.FlexStaff>();
                    foreach (var s in matchedTeachers)
                    {
                        staffDict.Remove(s);
                    }

                    foreach (Tuple<VendorLinkObjects.Staff, string> staffTuple in staffDict.Values)
                    {
                        VendorLinkObjects.Staff s = staffTuple.Item1;
                        FlexObject.FlexStaff flexStaff = new FlexObject.FlexStaff();
                        // The stored school RefId is translated to its LocalId. It is always
                        // present, because the key came from orgDict.
                        flexStaff.organizationid = orgDict[staffTuple.Item2];
                        flexStaff.organizationinternalID = staffTuple.Item2;
                        flexStaff.teacherinternalID = s.RefId;
                        flexStaff.teacherid = s.LocalId;
                        flexStaff.lastName = s.Name.LastName;
                        flexStaff.firstName = s.Name.FirstName;
                        flexStaff.middleName = s.Name.MiddleName;
                        // Unlike the student export, the phone, address and email lists are
                        // null-checked, so a staff record lacking any of them still produces a
                        // row.
                        if (s.PhoneNumberList != null) flexStaff.phoneNumbers = this.getPhoneNumbers(s.PhoneNumberList);
                        if (s.AddressList != null)
                        {
                            foreach (var add in s.AddressList)
                            {
                                if (add.Type == "0123" || add.Type == "0765")
                                {
                                    if (add.Street != null)
                                    {
                                        flexStaff.address1 = add.Street.Line1;
                                        flexStaff.address2 = add.Street.Line2;
                                    }

                                    flexStaff.city = add.City;
                                    flexStaff.state = add.StateProvince;
                                    flexStaff.zip = add.PostalCode;
                                }
                            }
                        }

                        if (s.EmailList != null)
                        {
                            foreach (var email in s.EmailList)
                            {
                                // vendorlink uses similar enough  codes for email as flex does, so we can just use the same codes as they use
                                if (!flexStaff.emailAddresses.ContainsKey(email.Type.ToLower())) flexStaff.emailAddresses[email.Type.ToLower()] = new List<string>();
                                flexStaff.emailAddresses[email.Type.ToLower()].Add(email.Value);
                            }
                        }
                        flexStaffList.Add(flexStaff);

                    }

                    values = FlexObject.getFlexFile(flexStaffList);
                    break;
                case "section":
                    // Sections come from the gradebook service, so schools are matched by
                    // gradebook SchoolID, not SIS RefId.
                    Dictionary<string, VendorLinkObjects.GradebookSchool> gbSchoolDict = this.createGBOrgDict();

                    // The district's gradebook teachers are listed first, then classes are
                    // requested one teacher at a time, so the request count grows with the number
                    // of active teachers.
                    result = this.requestAll(url + "/GBService/" + this.districtId + "/teacher", 500000, false);
                    targetYear = DateTime.Today.Year;
                    List<VendorLinkObjects.Teacher> teachers = deserializeJson<VendorLinkObjects.RootObject<VendorLinkObjects.Teacher>>(result).result;

                    List<FlexObject.FlexSection> flexSections = new List<FlexObject.FlexSection>();

                    foreach (VendorLinkObjects.Teacher teacher in teachers)
                    {
                        // Teachers whose Active value is not 1 are skipped.
                        if (teacher.Active != 1)
                        {
                            continue;
                        }

                        // In July and August, classes are requested as of September 1 of the
                        // current year so that the coming year's schedule is returned.
                        if (DateTime.Today.Month > 6 && DateTime.Today.Month < 9)
                        {
                            // Example: on July 15, 2024 the URL carries requestedDate=09/01/2024,
                            // while on October 15 no date is sent. The date text is built by hand,
                            // so it does not depend on culture.
                            result = this.requestAll(url + "/GBService/" + this.districtId + "/class_v2?requestedDate=09/01/" + DateTime.Today.Year.ToString() + "&" + "TeacherID=" + teacher.TeacherID, 500000, false);
                        }
                        else
                            result = this.requestAll(url + "/GBService/" + this.districtId + "/class_v2?" + "TeacherID=" + teacher.TeacherID, 500000, false);

                        List<VendorLinkObjects.ClassV2> classes = deserializeJson<VendorLinkObjects.RootObject<VendorLinkObjects.ClassV2>>(result).result;

                        if (classes == null)
                        {
                            continue;
                        }

                        foreach (VendorLinkObjects.ClassV2 c in classes)
                        {
                            foreach (VendorLinkObjects.ClassTeacher ct in c.Teachers)
                            {
                                // Only the primary teacher's copy of a class becomes a section,
                                // which keeps co-taught classes from appearing once per teacher.
                                if (ct.Role == "Primary" && ct.TeacherID == teacher.TeacherID)
                                {
                                    // Only the first reporting period of the first meeting-time
                                    // group sets the period. An empty list throws.
                                    VendorLinkObjects.ReportingPeriod rt = c.ReportingPeriodMeetingTimes.First().ReportingPeriods.First();
                                    string classPeriod = this.ParsePeriod(rt);
                                    VendorLinkObjects.GradebookSchool currentSchool = null;
                                    if (gbSchoolDict.ContainsKey(c.SchoolID.ToString()))
                                    {
                                        gbSchoolDict.TryGetValue(c.SchoolID.ToString(), out currentSchool);
                                    }

                                    FlexObject.FlexSection flexSection = new FlexObject.FlexSection();
                                    // The teacher column uses DistrictStaffID, not the gradebook
                                    // TeacherID.
                                    flexSection.teacherid = teacher.DistrictStaffID;
                                    // sectionid is the gradebook ClassID, the same value the
                                    // schedule export writes as its sectionid, so sections and
                                    // schedules join on it.
                                    flexSection.sectionid = c.ClassID.ToString();
                                    // courseid stays unset when DistrictCourseID is null.
                                    if (c.DistrictCourseID != null)
                                    {
                                        flexSection.courseid = c.DistrictCourseID;
                                    }

                                    flexSection.period = classPeriod;
                                    // The organization id is the gradebook school's short name, so
                                    // a class whose school is missing from the dictionary throws
                                    // here.
                                    flexSection.organizationid = currentSchool.SchoolShortName;
                                    flexSections.Add(flexSection);
                                    currentSchool = null;
                                }
                            }
                        }
                    }

                    values = FlexObject.getFlexFile(flexSections);
                    break;
                case "course":

                    orgDict = this.createOrgDict();

                    // One course URL per school goes on the shared sender queue, and all of them
                    // are fetched in parallel.
                    foreach (KeyValuePair<string, string> kvp in orgDict)
                    {
                        // Example: a district with 12 schools enqueues 12 URLs. 12 is not a
                        // multiple of 1000, so sendQueue does not refresh, and the requests use
                        // the sender's current token, which is the constructor's token unless an
                        // earlier sendQueue refreshed it.
                        this.sender.urlsToSend.Enqueue(url + "/SisService/Course?leaOrSchoolInfoRefId=" + kvp.Key);
                    }

                    // Bodies that fail to deserialize or have no result list are dropped by
                    // getResultsFromJson.
                    List<VendorLinkObjects.Course> courses = this.getResultsFromJson<VendorLinkObjects.Course>(this.sender.sendQueue());
                    log.writeLog("Courses:" + courses.Count);

                    List<FlexObject.FlexCourse> flexCourses = new List<FlexObject.FlexCourse>();
                    foreach (VendorLinkObjects.Course course in courses)
                    {
                        FlexObject.FlexCourse flexCourse = new FlexObject.FlexCourse();
                        // Indexing throws for a course whose SchoolInfoRefId is not one of the
                        // district's schools.
                        flexCourse.organizationid = orgDict[course.SchoolInfoRefId];
                        flexCourse.organizationinternalID = course.SchoolInfoRefId;
                        flexCourse.courseid = course.DistrictCourseCode;
                        // Credits are formatted with the current culture, so 0.5 becomes "0.5"
                        // under an English culture and "0,5" under one that uses a decimal comma.
                        flexCourse.credits = course.CourseCredits.ToString();
                        flexCourse.name = course.CourseTitle;
                        flexCourse.description = course.Description;
                        flexCourses.Add(flexCourse);
                    }

                    values = FlexObject.getFlexFile(flexCourses);
                    break;
                case "schedule":
                    // Same July/August rule as sections: enrollments are requested as of September
                    // 1.
                    if (DateTime.Today.Month > 6 && DateTime.Today.Month < 9)
                    {
                        // One request returns the enrollments for every class in the district.
                        result = this.requestAll(url + "/GBService/" + this.districtId + "/ClassEnrollment_v2?requestedDate=09/01/" + DateTime.Today.Year.ToString(), 500000, false);
                    }
                    else
                        result = this.requestAll(url + "/GBService/" + this.districtId + "/ClassEnrollment_v2", 500000, false);
                    // The gradebook school map is fetched after the enrollment response arrives,
                    // and the two calls do not depend on each other.
                    var gbSchoolDict2 = this.createGBOrgDict();
                    List<VendorLinkObjects.Enrollment> classEnrollments = deserializeJson<VendorLinkObjects.RootObject<VendorLinkObjects.Enrollment>>(result).result;

                    List<FlexObject.FlexSchedule> schedules = new List<FlexObject.FlexSchedule>();
                    foreach (VendorLinkObjects.Enrollment enroll in classEnrollments)
                    {
                        foreach (VendorLinkObjects.Student stu in enroll.Students)
                        {
                            VendorLinkObjects.GradebookSchool currentSchool = null;
                            if (gbSchoolDict2.ContainsKey(enroll.SchoolID.ToString()))
                            {
                                gbSchoolDict2.TryGetValue(enroll.SchoolID.ToString(), out currentSchool);
                            }

                            FlexObject.FlexSchedule flexSchedule = new FlexObject.FlexSchedule();
                            // A student without ExternalRefId exports an empty internal id but is
                            // still added when active.
                            string stuID = "";
                            if (stu.ExternalRefId != null)
                            {
                                // Hyphens are removed from the student's external id before
                                // export.
                                stuID = stu.ExternalRefId.Replace("-", "");
                            }

                            // currentSchool is null when the enrollment's SchoolID is not among
                            // the gradebook schools, and this dereference then throws.
                            flexSchedule.organizationid = currentSchool.SchoolShortName;
                            flexSchedule.sectionid = enroll.ClassID.ToString();
                            flexSchedule.studentinternalID = stuID;
                            // organizationinternalID is the gradebook SchoolID as text, while the
                            // SIS exports put the school RefId in this column.
                            flexSchedule.organizationinternalID = enroll.SchoolID.ToString();
                            // Students with Active of 0 are built but not added.
                            if (stu.Active != 0)
                            {
                                schedules.Add(flexSchedule);
                            }

                            currentSchool = null;
                        }
                    }

                    values = FlexObject.getFlexFile(schedules);
                    break;
                case "attendancecodes":
                    orgDict = this.createOrgDict();
                    Dictionary<string, VendorLinkObjects.AttendanceCodes> attendanceCodeDict = new Dictionary<string, VendorLinkObjects.AttendanceCodes>();

                    // Unlike the daily and period cases, the code request is limited to the target
                    // school year. Example: in October 2023 each URL ends with schoolYear=2024.
                    foreach (string key in orgDict.Keys)
                        this.sender.urlsToSend.Enqueue(url + "/SisService/AttendanceCode?leaOrSchoolInfoRefId=" + key + "&schoolYear=" + targetYear);

                    // The sender fetches every school in parallel, so codes arrive in completion
                    // order. That order only decides which duplicate RefId wins in the dictionary.
                    foreach (VendorLinkObjects.AttendanceCodes ac in this.getResultsFromJson<VendorLinkObjects.AttendanceCodes>(this.sender.sendQueue()))
                    {
                        // Codes are deduplicated by RefId, with the last copy winning.
                        attendanceCodeDict[ac.RefId] = ac;
                    }

                    List<FlexObject.FlexAttendanceCode> attendanceCodesList = new List<FlexObject.FlexAttendanceCode>();
                    foreach (VendorLinkObjects.AttendanceCodes ac in attendanceCodeDict.Values)
                    {
                        FlexObject.FlexAttendanceCode attendanceCode = new FlexObject.FlexAttendanceCode();
                        string org;
                        orgDict.TryGetValue(ac.SchoolInfoRefId, out org);
                        // Codes belonging to a school outside the district's list are skipped.
                        if (org == null)
                            continue;
                        attendanceCode.organizationid = orgDict[ac.SchoolInfoRefId];
                        // The category joins RefId and code with an underscore, so it stays unique
                        // even when two schools share a code.
                        attendanceCode.category = ac.RefId + "_" + ac.AttendanceCode;
                        attendanceCode.description = ac.Description;
                        attendanceCodesList.Add(attendanceCode);
                        org = null;
                    }

                    values = FlexObject.getFlexFile(attendanceCodesList);
                    break;
                case "dailyattendance":
                    orgDict = this.createOrgDict();
                    attendanceCodeDict = new Dictionary<string, VendorLinkObjects.AttendanceCodes>();
                    Dictionary<string, VendorLinkObjects.AttendanceReasons> reasonDict = new Dictionary<string, VendorLinkObjects.AttendanceReasons>();
                    // Only today's attendance is requested, using the local clock's date in
                    // yyyy-MM-dd form.
                    string todaysDate = DateTime.Now.ToString("yyyy-MM-dd");
                    List<VendorLinkObjects.AttendanceCodes> attCodes = new List<VendorLinkObjects.AttendanceCodes>();
                    List<VendorLinkObjects.AttendanceReasons> reasonCodes = new List<VendorLinkObjects.AttendanceReasons>();
                    List<VendorLinkObjects.StudentDailyAttendance> dailyAtt = new List<VendorLinkObjects.StudentDailyAttendance>();

                    // Hold the latest raw bodies and are reassigned for each school.
                    string coderesult = "";
                    string reasonresult = "";
                    string attendanceresult = "";

                    foreach (string key in orgDict.Keys)
                    {
                        // Three calls are made per school. Any list that comes back null is
                        // skipped.
                        coderesult = this.requestAll(url + "/SisService/AttendanceCode?leaOrSchoolInfoRefId=" + key, 500000, false);
                        reasonresult = this.requestAll(url + "/SisService/AbsenceReasonCode?leaOrSchoolInfoRefId=" + key, 500000, false);
                        // The daily request filters by school RefId and today's date, so each run
                        // exports a single day.
                        attendanceresult = this.requestAll(url + "/SisService/StudentDailyAttendance_v2?schoolId=" + key + "&date=" + todaysDate, 500000, false);
                        List<VendorLinkObjects.AttendanceCodes> attresult = deserializeJson<VendorLinkObjects.RootObject<VendorLinkObjects.AttendanceCodes>>(coderesult).result;
                        List<VendorLinkObjects.AttendanceReasons> rcoderesult = deserializeJson<VendorLinkObjects.RootObject<VendorLinkObjects.AttendanceReasons>>(reasonresult).result;
                        List<VendorLinkObjects.StudentDailyAttendance> dailyattResult = deserializeJson<VendorLinkObjects.RootObject<VendorLinkObjects.StudentDailyAttendance>>(attendanceresult).result;
                        if (attresult != null)
                        {
                            attCodes.AddRange(attresult);
                        }

                        if (rcoderesult != null)
                        {
                            reasonCodes.AddRange(rcoderesult);
                        }

                        if (dailyattResult != null)
                        {
                            dailyAtt.AddRange(dailyattResult);
                        }
                    }

                    // Codes and reasons are indexed by RefId after all schools are fetched. A
                    // RefId repeated across schools keeps the last copy.
                    foreach (VendorLinkObjects.AttendanceCodes ac in attCodes)
                    {
                        attendanceCodeDict[ac.RefId] = ac;
                    }

                    foreach (VendorLinkObjects.AttendanceReasons ar in reasonCodes)
                    {
                        reasonDict[ar.RefId] = ar;
                    }

                    log.writeLog("Attendance:" + dailyAtt.Count);

                    List<FlexObject.FlexAttendance> flexAttendanceList = new List<FlexObject.FlexAttendance>();
                    foreach (VendorLinkObjects.StudentDailyAttendance attend in dailyAtt)
                    {
                        FlexObject.FlexAttendance flexAttendance = new FlexObject.FlexAttendance();
                        // Records are skipped when their school is unknown, when they have no code
                        // id, or when their code id is not in the code dictionary.
                        if (!orgDict.ContainsKey(attend.SchoolId))
                        {
                            continue;
                        }

                        flexAttendance.organizationid = orgDict[attend.SchoolId];
                        // studentinternalID is the record's StudentId with no further mapping.
                        flexAttendance.studentinternalID = attend.StudentId;
                        DateTime dt;
                        // An unparsable date leaves DateTime.MinValue.
                        DateTime.TryParse(attend.Date, out dt);
                        flexAttendance.date = dt;
                        if (attend.AttendanceCodeId == null)
                        {
                            continue;
                        }

                        if (!attendanceCodeDict.ContainsKey(attend.AttendanceCodeId))
                        {
                            continue;
                        }

                        VendorLinkObjects.AttendanceCodes code;
                        attendanceCodeDict.TryGetValue(attend.AttendanceCodeId, out code);

                        // The reason is the reason's description when its id is known. Otherwise
                        // it is the raw id, which may be null.
                        string attReason = attend.AbsenceReasonId;

                        VendorLinkObjects.AttendanceReasons reason;
                        if (attend.AbsenceReasonId != null && reasonDict.ContainsKey(attend.AbsenceReasonId))
                        {
                            reasonDict.TryGetValue(attend.AbsenceReasonId, out reason);
                            attReason = reason.Description;
                        }

                        if (code != null)
                        {
                            flexAttendance.category = attendanceCodeDict[attend.AttendanceCodeId].AttendanceCode;
                            flexAttendance.description = attendanceCodeDict[attend.AttendanceCodeId].Description;
                        }
                        else
                            flexAttendance.category = attend.AttendanceCodeId;

                        flexAttendance.extras = new Dictionary<string, string>();
                        // schoolYear comes from the attendance record itself, while the period
                        // case writes targetYear instead.
                        flexAttendance.extras.Add("schoolYear", attend.SchoolYear);
                        // ReasonID can be null when the record has no reason, which Dictionary
                        // accepts as a value.
                        flexAttendance.extras.Add("ReasonID", attReason);
                        flexAttendanceList.Add(flexAttendance);
                        code = null;
                        reason = null;
                    }

                    values = FlexObject.getFlexFile(flexAttendanceList);
                    break;
                case "periodattendance":
                    // Fetches the same code and reason lists as the daily case, but the attendance
                    // request goes to StudentPeriodAttendance for today's date.
                    orgDict = this.createOrgDict();
                    attendanceCodeDict = new Dictionary<string, VendorLinkObjects.AttendanceCodes>();
                    reasonDict = new Dictionary<string, VendorLinkObjects.AttendanceReasons>();
                    todaysDate = DateTime.Now.ToString("yyyy-MM-dd");
                    attCodes = new List<VendorLinkObjects.AttendanceCodes>();
                    reasonCodes = new List<VendorLinkObjects.AttendanceReasons>();
                    List<VendorLinkObjects.StudentPeriodAttendance> periodAtt = new List<VendorLinkObjects.StudentPeriodAttendance>();

                    coderesult = "";
                    reasonresult = "";
                    attendanceresult = "";

                    foreach (string key in orgDict.Keys)
                    {
                        coderesult = this.requestAll(url + "/SisService/AttendanceCode?leaOrSchoolInfoRefId=" + key, 500000, false);
                        reasonresult = this.requestAll(url + "/SisService/AbsenceReasonCode?leaOrSchoolInfoRefId=" + key, 500000, false);
                        attendanceresult = this.requestAll(url + "/SisService/StudentPeriodAttendance?schoolId=" + key + "&date=" + todaysDate, 500000, false);
                        List<VendorLinkObjects.AttendanceCodes> attresult = deserializeJson<VendorLinkObjects.RootObject<VendorLinkObjects.AttendanceCodes>>(coderesult).result;
                        List<VendorLinkObjects.AttendanceReasons> rcoderesult = deserializeJson<VendorLinkObjects.RootObject<VendorLinkObjects.AttendanceReasons>>(reasonresult).result;
                        List<VendorLinkObjects.StudentPeriodAttendance> periodattResult = deserializeJson<VendorLinkObjects.RootObject<VendorLinkObjects.StudentPeriodAttendance>>(attendanceresult).result;
                        if (attresult != null)
                        {
                            attCodes.AddRange(attresult);
                        }

                        if (rcoderesult != null)
                        {
                            reasonCodes.AddRange(rcoderesult);
                        }

                        if (periodattResult != null)
                        {
                            periodAtt.AddRange(periodattResult);
                        }
                    }

                    foreach (VendorLinkObjects.AttendanceCodes ac in attCodes)
                    {
                        attendanceCodeDict[ac.RefId] = ac;
                    }

                    foreach (VendorLinkObjects.AttendanceReasons ar in reasonCodes)
                    {
                        reasonDict[ar.RefId] = ar;
                    }

                    // From here on the period records follow the same skip and lookup rules as the
                    // daily records.
                    log.writeLog("Attendance:" + periodAtt.Count);

                    flexAttendanceList = new List<FlexObject.FlexAttendance>();
                    foreach (VendorLinkObjects.StudentPeriodAttendance attend in periodAtt)
                    {
                        FlexObject.FlexAttendance flexAttendance = new FlexObject.FlexAttendance();
                        // School and student are matched by the record's SchoolInfoRefId and
                        // StudentPersonalRefId.
                        if (!orgDict.ContainsKey(attend.SchoolInfoRefId))
                        {
                            continue;
                        }

                        flexAttendance.organizationid = orgDict[attend.SchoolInfoRefId];
                        flexAttendance.studentinternalID = attend.StudentPersonalRefId;
                        DateTime dt;
                        DateTime.TryParse(attend.Date, out dt);
                        flexAttendance.date = dt;
                        if (attend.AttendanceCode == null)
                        {
                            continue;
                        }

                        // The nested code object's ToString returns its RefId, which is the key
                        // attendanceCodeDict was built with.
                        if (!attendanceCodeDict.ContainsKey(attend.AttendanceCode.ToString()))
                        {
                            continue;
                        }

                        VendorLinkObjects.AttendanceCodes code;
                        attendanceCodeDict.TryGetValue(attend.AttendanceCode.ToString(), out code);

                        string attReason = attend.AbsenceReasonRefId;

                        VendorLinkObjects.AttendanceReasons reason;
                        if (attend.AbsenceReasonRefId != null && reasonDict.ContainsKey(attend.AbsenceReasonRefId))
                        {
                            reasonDict.TryGetValue(attend.AbsenceReasonRefId, out reason);
                            attReason = reason.Description;
                        }

                        if (code != null)
                        {
                            flexAttendance.category = attendanceCodeDict[attend.AttendanceCode.ToString()].AttendanceCode;
                            flexAttendance.description = attendanceCodeDict[attend.AttendanceCode.ToString()].Description;
                        }
                        else
                            flexAttendance.category = attend.AttendanceCode.ToString();
                        flexAttendance.extras = new Dictionary<string, string>();
                        // The year extra is the computed targetYear label, because this record
                        // shape has no year field of its own.
                        flexAttendance.extras.Add("schoolYear", targetYear.ToString());
                        flexAttendance.extras.Add("ReasonID", attReason);
                        flexAttendanceList.Add(flexAttendance);
                        code = null;
                        reason = null;
                    }

                    values = FlexObject.getFlexFile(flexAttendanceList);
                    break;
            }

            // The single yield comes after the switch, so the caller receives the list only once
            // the whole case has finished.
            yield return values;
        }

        /// <summary>
        /// Merges the result lists of many raw bodies. A body that deserializes to null or has no
        /// result list adds nothing.
        /// </summary>
        private List<T> getResultsFromJson<T>(List<string> resultsList)
        {
            List<T> massList = new List<T>();

            // Lists are appended in the order of resultsList. For lists from sendQueue, that is
            // the order in which the requests finished.
            foreach (string response in resultsList)
            {
                VendorLinkObjects.RootObject<T> root = QueryExecuter.deserializeJson<VendorLinkObjects.RootObject<T>>(response);
                if (root != null)
                {
                    if (root.result != null)
                    {
                        massList.AddRange(root.result);
                    }
                }
            }

            return massList;
        }

        /// <summary>
        /// Groups numbers by export phone type. Mobile type codes are written to both mobile and
        /// sms, and unknown types are dropped.
        /// </summary>
        private Dictionary<string, List<string>> getPhoneNumbers(List<VendorLinkObjects.PhoneNumberList> phoneNumbers)
        {
            Dictionary<string, List<string>> phone = new Dictionary<string, List<string>>();
            foreach (VendorLinkObjects.PhoneNumberList phoneNum in phoneNumbers)
            {
                switch (phoneNum.Type)
                {
                    case "0096":
                        if (!phone.ContainsKey("primary")) phone["primary"] = new List<string>();
                        phone["primary"].Add(phoneNum.Number);
                        break;
                    case "0350":
                        if (!phone.ContainsKey("alternate")) phone["alternate"] = new List<string>();
                        phone["alternate"].Add(phoneNum.Number);
                        break;
                    // Example: types 0096 and 0351 give primary [first number], mobile [second]
                    // and sms [second]. A second 0096 number is appended to primary, whereas the
                    // parent export would overwrite it.
                    case "0351": case "0353": case "0354":
                        if (!phone.ContainsKey("mobile")) phone["mobile"] = new List<string>();
                        phone["mobile"].Add(phoneNum.Number);
                        if (!phone.ContainsKey("sms")) phone["sms"] = new List<string>();
                        phone["sms"].Add(phoneNum.Number);
                        break;
                    case "0352":
                        if (!phone.ContainsKey("sms")) phone["sms"] = new List<string>();
                        phone["sms"].Add(phoneNum.Number);
                        break;
                    case "0355": case "0356": case "0357":
                        if (!phone.ContainsKey("work")) phone["work"] = new List<string>();
                        phone["work"].Add(phoneNum.Number);
                        break;
                }
            }

            // Keys are ordered alphabetically: alternate, mobile, primary, sms, work.
            var phoneOrder = phone.OrderBy(key => key.Key);
            return phoneOrder.ToDictionary(keyItem => keyItem.Key, valueItem => valueItem.Value);
        }

        /// <summary>
        /// Runs the export named by value and writes whatever list it yields. An unknown value
        /// writes an empty list.
        /// </summary>
        public override string executeQueryAndCreateFile(string name, string value, string outputFileName)
        {
            List<object> flexFile = new List<object>();

            switch (value)
            {
                case "organization":
                    // executeQuery yields one list, and the loop keeps the last list it yields.
                    foreach (var rows in this.executeQuery(query: "organization"))
                        flexFile = (List<object>)rows;
                    break;
                case "student":
                    foreach (var rows in this.executeQuery(query: "student", sisCentral: false))
                        flexFile = (List<object>)rows;
                    break;
                case "parent":
                    foreach (var rows in this.executeQuery(query: "parent", sisCentral: false))
                        flexFile = (List<object>)rows;
                    break;
                case "staff":
                    foreach (var rows in this.executeQuery(query: "staff", sisCentral: false))
                        flexFile = (List<object>)rows;
                    break;
                case "course":
                    foreach (var rows in this.executeQuery(query: "course", sisCentral: false))
                        flexFile = (List<object>)rows;
                    break;
                case "section":
                    foreach (var rows in this.executeQuery(query: "section", sisCentral: false))
                        flexFile = (List<object>)rows;
                    break;
                case "schedule":
                    foreach (var rows in this.executeQuery(query: "schedule", sisCentral: false))
                        flexFile = (List<object>)rows;
                    break;
                // executeQuery has no assignment or assignmentScore branch, so these two yield its
                // initial empty list after the org-map requests.
                case "assignment":
                    foreach (var rows in this.executeQuery(query: "assignment", sisCentral: false))
                        flexFile = (List<object>)rows;
                    break;
                case "assignmentScore":
                    foreach (var rows in this.executeQuery(query: "assignmentScore", sisCentral: false))
                        flexFile = (List<object>)rows;
                    break;       
                case "attendancecodes":
                    foreach (var rows in this.executeQuery(query: "attendancecodes", sisCentral: false))
                        flexFile = (List<object>)rows;
                    break;
                case "dailyattendance":
                    foreach (var rows in this.executeQuery(query: "dailyattendance", sisCentral: false))
                        flexFile = (List<object>)rows;
                    break;
                case "periodattendance":
                    foreach (var rows in this.executeQuery(query: "periodattendance", sisCentral: false))
                        flexFile = (List<object>)rows;
                    break;
            }

            // Every value reaches this call, and unknown ones pass an empty list.
            return this.createFile(outputFileName, flexFile, false);
        }
    }
}
