// Stands in for ProgressBook VendorLink, the parts VendorLinkAPIExecuter reads: its token endpoint
// (https://auth.progressbook.com/auth/connect/token, answered on 127.0.0.1:443 over TLS: /etc/hosts points
// the name here and stubs/make-test-ca.sh makes the certificate) and the SisService and GBService resources.
// Start: mono StandIns.exe vendorlink <port> <client id> <client secret> <subscription key> <district> <data folder>
// The executer is given the URL http://127.0.0.1:<port>. Every resource request needs the subscription key
// (header Ocp-Apim-Subscription-Key) and a bearer token from the token endpoint, and is answered as
// {"count":n,"result":[...]} from the data folder: sisservice/<resource>.json and gbservice/<resource>.json
// (names in lower case), each a JSON array of all records. Query parameters filter the records (below);
// a record without the parameter's field is not filtered by it. A request that matches no record is answered
// with no result list: {"count":0,"result":null}.
// vendorlink and edfi share 127.0.0.1:443 when started in one process (as the tests do); as two processes,
// only one of them can hold it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIns
{
    public static class VendorLinkServer
    {
        private const string tokenHost = "auth.progressbook.com";

        // The record fields (JSON paths) each query parameter matches; others match the field of their own name.
        // requestedDate is the date the gradebook answers as of: the data is that answer.
        private static readonly Dictionary<string, string[]> fieldsOf = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "leaOrSchoolInfoRefId", new[] { "LeaInfoRefId", "SchoolInfoRefId" } },
            { "schoolInfoRefId", new[] { "SchoolInfoRefId" } },
            { "schoolId", new[] { "SchoolId", "SchoolInfoRefId" } },
            { "studentId", new[] { "StudentPersonalId" } },
            { "date", new[] { "Date" } },
            { "schoolYear", new[] { "SchoolYear" } },
            { "TeacherID", new[] { "Teachers[*].TeacherID" } },
            { "requestedDate", new string[0] },
        };

        public static HttpServer Start(int port, string[] args)
        {
            string clientId = args[0], clientSecret = args[1], subscriptionKey = args[2], district = args[3], dataFolder = args[4];
            var tokens = new ConcurrentDictionary<string, bool>();
            return new HttpServer(port, ctx =>
            {
                if (ctx.Request.Url.Host == tokenHost)
                {
                    // The client credentials grant with the client id and secret as form fields.
                    var form = Form(HttpServer.Body(ctx.Request));
                    Func<string, string> field = name => form.ContainsKey(name) ? form[name] : null;
                    if (ctx.Request.HttpMethod != "POST" || ctx.Request.Url.AbsolutePath != "/auth/connect/token")
                        HttpServer.Reply(ctx, 404, "");
                    else if (field("client_id") != clientId || field("client_secret") != clientSecret)
                        HttpServer.Reply(ctx, 400, "{\"error\":\"invalid_client\"}");
                    else if (field("grant_type") != "client_credentials" || field("scope") != "vendorlink")
                        HttpServer.Reply(ctx, 400, "{\"error\":\"invalid_request\"}");
                    else
                    {
                        string token = Guid.NewGuid().ToString("N");
                        tokens[token] = true;
                        HttpServer.Reply(ctx, 200, new JObject { ["access_token"] = token, ["expires_in"] = 3600, ["token_type"] = "Bearer", ["scope"] = "vendorlink" }.ToString(Formatting.None));
                    }
                    return;
                }

                if (ctx.Request.Headers["Ocp-Apim-Subscription-Key"] != subscriptionKey)
                {
                    HttpServer.Reply(ctx, 401, "{\"statusCode\":401,\"message\":\"Access denied due to invalid subscription key.\"}");
                    return;
                }
                string bearer = ctx.Request.Headers["Authorization"] ?? "";
                if (!bearer.StartsWith("Bearer ") || !tokens.ContainsKey(bearer.Substring(7)))
                {
                    HttpServer.Reply(ctx, 401, "{\"statusCode\":401,\"message\":\"Unauthorized\"}");
                    return;
                }

                // /VendorLink/SisService/<resource> or /VendorLink/GBService/<district>/<resource>
                string[] parts = ctx.Request.Url.AbsolutePath.Trim('/').Split('/');
                string file = null;
                if (parts.Length == 3 && parts[0] == "VendorLink" && parts[1] == "SisService")
                    file = Path.Combine(dataFolder, "sisservice", parts[2].ToLowerInvariant() + ".json");
                else if (parts.Length == 4 && parts[0] == "VendorLink" && parts[1] == "GBService" && parts[2] == district)
                    file = Path.Combine(dataFolder, "gbservice", parts[3].ToLowerInvariant() + ".json");
                if (file == null || !File.Exists(file))
                {
                    HttpServer.Reply(ctx, 404, "{\"message\":\"Resource not found\"}");
                    return;
                }

                // Dates stay the text the data file holds.
                List<JToken> records = JToken.ReadFrom(new JsonTextReader(new StringReader(File.ReadAllText(file))) { DateParseHandling = DateParseHandling.None }).ToList();
                var query = ctx.Request.QueryString;
                foreach (string name in query.AllKeys.Where(k => k != null))
                {
                    string value = query[name];
                    string[] fields = fieldsOf.ContainsKey(name) ? fieldsOf[name] : new[] { name };
                    records = records.Where(r =>
                    {
                        var found = fields.SelectMany(f => r.SelectTokens(f)).ToList();
                        return found.Count == 0 || found.Any(t => SameValue(t.ToString(), value));
                    }).ToList();
                }
                var result = new JArray(records);
                HttpServer.Reply(ctx, 200, new JObject { ["count"] = result.Count, ["result"] = result.Count == 0 ? JValue.CreateNull() : result }.ToString(Formatting.None));
            }, "http", "https://" + tokenHost + ":443/");
        }

        /// <summary>Ids are GUIDs, the same in any of their forms (the API is asked for "5a1c...10" and answers
        /// "5a1c0b6e-...-10"); other values are compared as text.</summary>
        private static bool SameValue(string field, string value)
        {
            Guid a, b;
            return Guid.TryParse(field, out a) && Guid.TryParse(value, out b) ? a == b : field == value;
        }

        /// <summary>The fields of an application/x-www-form-urlencoded body.</summary>
        public static Dictionary<string, string> Form(string body)
        {
            var fields = new Dictionary<string, string>();
            foreach (string pair in body.Split('&').Where(p => p != ""))
            {
                int equals = pair.IndexOf('=');
                Func<string, string> decode = s => Uri.UnescapeDataString(s.Replace('+', ' '));
                fields[decode(equals < 0 ? pair : pair.Substring(0, equals))] = equals < 0 ? "" : decode(pair.Substring(equals + 1));
            }
            return fields;
        }
    }
}
