/*
 * Fetches JSON from an Ed-Fi style REST API using OAuth2 bearer tokens. The constructor stores the
 * host and credentials in static fields. It then exchanges an authorization code for an access
 * token, or stores the "No token recieved" sentinel when none comes back. APIRequest performs one
 * GET and always leaves its result set to a body or an error text. ThreadedSender drains a URL
 * queue with up to 11 requests in flight, renewing its token through client credentials as it
 * goes. Because ThreadedSender reads the static host and credentials, an EdFiQueryExecuter must be
 * constructed before ThreadedSender.GetNewToken is called.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace DataLinkSharedClasses
{
    public class EdFiQueryExecuter:QueryExecuter
    {
        /// <summary>
        /// Static, so the credentials are shared by every instance and by ThreadedSender, and the
        /// most recently constructed executer's values win.
        /// </summary>
        public static string clientId { get; set; }
        public static string clientSecret { get; set; }
        /// <summary>
        /// Holds the access token, or the sentinel "No token recieved", which testConnection and
        /// executeQueryAndCreateFile compare against.
        /// </summary>
        private string token;
        /// <summary>
        /// Static host that ThreadedSender.GetNewToken joins with "/v1/auth/token", so it must be
        /// set by the constructor before any token refresh.
        /// </summary>
        private static string url;
        /// <summary>
        /// Keeps the token as received, which is null when none arrived, unlike token, which is
        /// given the sentinel.
        /// </summary>
        public string newToken { get; set; }
        /// <summary>
        /// sendQueue treats a null result as still in flight, so result must stay null until
        /// sendRequest finishes.
        /// </summary>
        private class APIRequest
        {
            private HttpWebRequest request;
            public string result { get; set; }
            public string url { get; set; }
            public APIRequest(string requestUrl,string token)
            {
                url = requestUrl;
                request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                request.Headers.Add("Authorization", "Bearer " + token);
                request.KeepAlive = false;
                result = null;
            }
            public void sendRequest()
            {
                HttpWebResponse response;
                try
                {
                    // GetResponse throws a WebException for error statuses as well as network
                    // failures, so HTTP error bodies are read in the catch block.
                    response = (HttpWebResponse)request.GetResponse();
                    // The body is UTF-8 JSON.
                    using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        result = reader.ReadToEnd();
                    }
                }
                catch (WebException ex)
                {
                    // Response is null when no HTTP response arrived at all, as in a failed
                    // connection or name lookup.
                    response = (HttpWebResponse)ex.Response;
                    if (response ==null)
                    {
                        // With no response at all, the exception message becomes the result, so
                        // result is never left unset after sendRequest returns.
                        result = ex.Message;
                        return;
                    }
                    using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        // A 404, for example, yields " Error getting the JSON: Status:NotFound
                        // Body:" followed by the server's text, leading space included.
                        result = " Error getting the JSON: Status:" + response.StatusCode + " Body:" + reader.ReadToEnd();
                    }
                }
                // Reached on success and on an error with a response; the no-response branch has
                // already returned.
                response.Dispose();
            }
        }
        /// <summary>
        /// Callers fill urlsToSend and then call sendQueue; the token passed in is used until the
        /// first refresh.
        /// </summary>
        public class ThreadedSender
        {
            public Queue <string> urlsToSend { get; set; }
            /// <summary>
            /// Pairs each URL with its body or error text; the list is never cleared, so repeated
            /// sendQueue calls accumulate.
            /// </summary>
            public List<Tuple<string,string>> responses { get; set; }
            public bool done;
            private string token;

            public ThreadedSender(string token)
            {
                this.token = token;
                urlsToSend = new Queue<string>();
                done = false;
                responses = new List<Tuple<string, string>>();
            }
            /// <summary>
            /// Updates the behind the scenes token that this class uses to send API Requests with
            /// </summary>
            public void GetNewToken()
            {
                // Uses the client-credentials grant against the static host, unlike the
                // constructor's authorization-code flow.
                var result = OAuth.getOauth2Token(url + "/v1/auth/token", clientId, clientSecret, "grant_type=client_credentials");
                // Only a reply that is not exactly the error text, compared case-insensitively, is
                // parsed; otherwise the old token stays.
                if (result.ToLower() != "error getting the json")
                {
                    Dictionary<string, string> tokenresponse =
                                    Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(result);
                    // If access_token is absent, TryGetValue sets token to null, and later
                    // requests carry "Bearer " with no value.
                    tokenresponse.TryGetValue("access_token", out token);
                }
            }
            public List<Tuple<string,string>> sendQueue()
            {
                DataLinkLogger log = new DataLinkLogger();
                List<APIRequest> currentRequests = new List<APIRequest>();
                List<APIRequest> finishedRequests = new List<APIRequest>();
                while(true)
                {
                    // At most one request starts per loop pass; the check against 11 lets the
                    // count reach 11 concurrent requests.
                    if (currentRequests.Count < 11 && urlsToSend.Count > 0)
                    {
                        // The refresh is tested on the remaining count before dequeuing. A queue
                        // of 2500 refreshes when 2000 and 1000 remain, while a queue of 3000 also
                        // refreshes before its first send.
                        if(urlsToSend.Count%1000 == 0)
                        {
                            GetNewToken();
                        }
                        string url = urlsToSend.Dequeue();
                        APIRequest request = new APIRequest(url, token);
                        // Each request runs on its own thread, which writes result while this loop
                        // polls it.
                        Thread t = new Thread(request.sendRequest);
                        t.Start();
                        currentRequests.Add(request);
                    }
                    // A request counts as finished once result is set, even to an empty body;
                    // failures also set result to a message, so they are returned as responses too.
                    foreach (APIRequest request in currentRequests)
                    {
                        if (request.result != null)
                        {
                            responses.Add(new Tuple<string, string>(request.url, request.result));
                            finishedRequests.Add(request);
                        }
                        else
                        {
                            // Runs for every still-pending request on every pass, so a slow
                            // request is logged many times.
                            log.writeLog("Result is null" + request.url, false);
                        }
                    }
                    // APIRequest has no Equals override, so Except removes the finished requests
                    // by reference.
                    currentRequests = currentRequests.Except(finishedRequests).ToList();
                    finishedRequests.Clear();
                    // The loop exits only after every started request has a result and the queue
                    // is empty.
                    if(currentRequests.Count == 0 && urlsToSend.Count == 0)
                    {
                        break;
                    }
                }
                return responses;
            }
        }
        public EdFiQueryExecuter(string host, string client_id, string client_secret)
        {
            url = host;
            clientId = client_id;
            clientSecret = client_secret;
            // The authorization-code step goes to the fixed api.ed-fi.org endpoints, not to the
            // host argument.
            var authCode = OAuth.getOauth2Token("https://api.ed-fi.org/api/oauth/authorize", clientId, clientSecret,"Response_type=code");
            // The error text of a failed call reads as no code and then no token, so testConnection
            // reports the failed sign-in.
            Auth code = deserializeJson<Auth>(authCode) ?? new Auth();
            authCode = code.code;
            log.writeLog("received authorization code", false);
            // Exchanges the code, which is null when none came back, for an access token.
            var result = OAuth.getOauth2TokenUsingAuthCode("https://api.ed-fi.org/api/oauth/token", client_id, client_secret, authCode, "grant_type=authorization_code");
            log.writeLog("received token response", false);
            Dictionary<string, string> tokenresponse =
                            deserializeJson<Dictionary<string, string>>(result) ?? new Dictionary<string, string>();
            // A missing access_token leaves token null, which the check below turns into the
            // sentinel.
            tokenresponse.TryGetValue("access_token", out token);
            newToken = token;
            if(token == null)
            {
                token = "No token recieved";
            }

        }
        public class Auth
        {
            public string code { get; set; }
        }
        /// <summary>
        /// No persistent connection is held, since each APIRequest creates its own web request, so
        /// opening and closing do nothing.
        /// </summary>
        public override void closeConnection()
        {
        }

        public override void openConnection()
        {
        }

        public override void testConnection()
        {
            if (token == "No token recieved")
            {
                log.writeLog("Error: Didn't recieve token. Check client Id, client secret, and URL", false);
            }
            else
                log.writeLog("Connection is working", false);
        }
        /// <summary>
        /// Calls the given url with GET once and collects the returned items
        /// </summary>
        /// <param name="fullUrl"></param>
        /// <param name="pageSize">The query parameter pageSize to put in the url.</param>
        /// <returns></returns>
        public List<object> requestAll(string fullUrl, int pageSize = 500000)
        {
            List<object> results = new List<object>();

            // A "?" is appended, so fullUrl must not already carry a query string; ".../students"
            // becomes ".../students?pageSize=500000".
            fullUrl += "?pageSize=" + pageSize;

            APIRequest request = new APIRequest(fullUrl,token);
            request.sendRequest();
            RootObject root = deserializeJson<RootObject>(request.result);
            // A reply that did not deserialize yields an empty list.
            if (root==null)
            {
                return results;
            }


             
                //add the main container items to the list of results
                foreach(var prop in root.GetType().GetProperties())
                {
                    if (prop.Name != "pagingInfo")
                    {
                        if (prop.GetValue(root) != null)
                        {
                            var main = prop.GetValue(root);
                            IEnumerable<object> mainList = (IEnumerable<object>)main;
                            results.AddRange(mainList);
                        }
                    }
                }
                return results;
          


        }
        public class RootObject
        {

        }
        /// <summary>
        /// The query is a JSON object whose keys are studentid, organizationid, sectionid and type.
        /// </summary>
        public override IEnumerable<object> executeQuery(string query, bool sisCentral = false)
        {
            //parse the student,section,type,organization from query json
            Dictionary<string, string> fields = deserializeJson<Dictionary<string, string>>(query);
            string student = "";
            // TryGetValue always assigns its out argument, so a missing key turns the empty-string
            // default into null.
            fields.TryGetValue("studentid",out student);
            string organization = "";
            fields.TryGetValue("organizationid",out organization);
            string section = "";
            fields.TryGetValue("sectionid", out section);
            string type = "";
            fields.TryGetValue("type", out type);
            List<object[]> results = new List<object[]>();
            switch (type)
            {
                case null:
                    break;
            }
            return results;

        }
        public override string executeQueryAndCreateFile (string name, string value,string outputFileName)
        {
            // When authentication failed, the error message is returned in place of a result
            // string.
            if(token == "No token recieved")
            {
                return "Error: Didn't recieve token. Check client Id, client secret, and URL";
            }
            string endpoint = "";
            
            return endpoint;
        }
    }
}
