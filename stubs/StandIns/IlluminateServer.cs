// Stands in for the Illuminate Education REST API, the parts IlluminateQueryExecutor reads: OAuth 1.0 HMAC-SHA1
// signed GETs with the consumer key and secret and the user's key and secret (as oauth_token and token secret).
// Start: mono StandIns.exe illuminate <port> <consumer key> <consumer secret> <user key> <user secret> <data folder>
// The executer is given the URL http://127.0.0.1:<port> (any base path before /Api/ is accepted too). The data
// folder holds one file per resource under /Api/, named in lower case, each a JSON array of the records:
// students.json, enrollment.json, attendance/daily.json, gradebookoverallscoreswithsection.json, ...
// sites.json, gradelevels.json and attendance/flags.json answer as they are; every other resource is paged:
// ?page=N (from 1) &limit=L (1000 when absent) answers {"page","num_pages","num_results","results"}.
// The other query parameters filter the records that carry the field: date (the record's date, or the dates
// of its start_date/end_date, entry_date/leave_date or user_start_date/user_end_date), start_date and end_date
// (records whose dates overlap), site_id (also a site in site_ids), local_student_id (also district_student_id),
// and any other by equal value. portal_username=true keeps the records' portal_username, which is left out
// otherwise.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace StandIns
{
    public static class IlluminateServer
    {
        private static readonly string[] plainLists = { "sites", "gradelevels", "attendance/flags" };
        private static readonly string[][] dateRanges = { new[] { "start_date", "end_date" }, new[] { "entry_date", "leave_date" }, new[] { "user_start_date", "user_end_date" } };

        public static HttpServer Start(int port, string[] args)
        {
            string consumerKey = args[0], consumerSecret = args[1], userKey = args[2], userSecret = args[3], dataFolder = args[4];
            return new HttpServer(port, ctx =>
            {
                if (!OAuth1Check.Valid(ctx.Request, consumerKey, consumerSecret, userKey, userSecret))
                {
                    HttpServer.Reply(ctx, 401, "{\"error\":\"Invalid OAuth signature\"}");
                    return;
                }
                string path = ctx.Request.Url.AbsolutePath;
                int api = path.IndexOf("/Api/", StringComparison.OrdinalIgnoreCase);
                string resource = api < 0 ? null : path.Substring(api + 5).Trim('/').ToLowerInvariant();
                string file = resource == null ? null : Path.Combine(dataFolder, resource + ".json");
                if (file == null || !File.Exists(file))
                {
                    HttpServer.Reply(ctx, 404, "{\"error\":\"Unknown resource\"}");
                    return;
                }
                JArray records = JArray.Parse(File.ReadAllText(file));
                if (plainLists.Contains(resource))
                {
                    HttpServer.Reply(ctx, 200, records.ToString(Newtonsoft.Json.Formatting.None));
                    return;
                }

                var query = ctx.Request.QueryString;
                IEnumerable<JObject> items = records.Cast<JObject>();
                foreach (string name in query.AllKeys.Where(k => k != null && k != "page" && k != "limit" && k != "portal_username"))
                    items = items.Where(r => Matches(r, name, query[name]));
                List<JObject> all = items.Select(r => (JObject)r.DeepClone()).ToList();
                if (query["portal_username"] != "true")
                    all.ForEach(r => r.Remove("portal_username"));

                int limit = int.Parse(query["limit"] ?? "1000");
                int page = int.Parse(query["page"] ?? "1");
                HttpServer.Reply(ctx, 200, new JObject
                {
                    ["page"] = page,
                    ["num_pages"] = (all.Count + limit - 1) / limit,
                    ["num_results"] = all.Count,
                    ["results"] = new JArray(all.Skip((page - 1) * limit).Take(limit))
                }.ToString(Newtonsoft.Json.Formatting.None));
            });
        }

        private static bool Matches(JObject record, string name, string value)
        {
            Func<string, string> field = f => record[f] == null || record[f].Type == JTokenType.Null ? "" : (string)record[f];
            string[] range = dateRanges.FirstOrDefault(r => record[r[0]] != null);
            switch (name)
            {
                case "date":
                    if (record["date"] != null) return field("date") == value;
                    return range == null || string.CompareOrdinal(field(range[0]), value) <= 0
                        && (field(range[1]) == "" || string.CompareOrdinal(field(range[1]), value) >= 0);
                case "start_date":
                    return range == null || field(range[1]) == "" || string.CompareOrdinal(field(range[1]), value) >= 0;
                case "end_date":
                    return range == null || string.CompareOrdinal(field(range[0]), value) <= 0;
                case "site_id":
                    if (record["site_id"] != null) return field("site_id") == value;
                    return record["site_ids"] == null || field("site_ids").Split(',').Contains(value);
                case "local_student_id":
                    if (record["local_student_id"] != null) return field("local_student_id") == value;
                    return record["district_student_id"] == null || field("district_student_id") == value;
                default:
                    return record[name] == null || field(name) == value;
            }
        }
    }
}
