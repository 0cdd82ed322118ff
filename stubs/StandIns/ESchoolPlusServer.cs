// Stands in for the eSchoolPLUS API, the parts eSchoolPlusQueryExecuter reads: two-legged
// OAuth 1.0 HMAC-SHA1 signed GETs of the eSchoolPLUS and OneRoster collections.
// Start: mono StandIns.exe eschoolplus <port> <consumer key> <consumer secret> <data folder>
// The executer is given the URL http://127.0.0.1:<port>/plus360/api/v1. The data folder holds one file per
// collection, named in lower case, as the collection answers: eschoolplus/school.json {"Schools":[...]},
// eschoolplus/studentsummary.json {"StudentSummaries":[...]}, oneroster/lineitems.json {"lineItems":[...]}, ...
// <collection>/filter/<field>/<value> answers the items whose field has that value. Paging: limit (100 when
// absent) items from offset (0 when absent, as in OneRoster), the total in X-Total-Count. eSchoolPLUS bodies are
// a one-element array around the collection object, OneRoster bodies the collection object itself.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace StandIns
{
    public static class ESchoolPlusServer
    {
        private const string prefix = "/plus360/api/v1/";

        public static HttpServer Start(int port, string[] args)
        {
            string consumerKey = args[0], consumerSecret = args[1], dataFolder = args[2];
            return new HttpServer(port, ctx =>
            {
                if (!OAuth1Check.Valid(ctx.Request, consumerKey, consumerSecret, null, null))
                {
                    HttpServer.Reply(ctx, 401, "{\"message\":\"Invalid OAuth signature.\"}");
                    return;
                }
                // Routes are not case sensitive (the executer asks for eSchoolPLUS, eSchoolPlus and eschoolplus).
                string path = ctx.Request.Url.AbsolutePath;
                string[] parts = path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    ? path.Substring(prefix.Length).Split('/').Select(Uri.UnescapeDataString).ToArray() : new string[0];
                string file = parts.Length == 2 || parts.Length == 5 && parts[2].ToLowerInvariant() == "filter"
                    ? Path.Combine(dataFolder, parts[0].ToLowerInvariant(), parts[1].ToLowerInvariant() + ".json") : null;
                if (file == null || !File.Exists(file))
                {
                    HttpServer.Reply(ctx, 404, "{\"message\":\"Not found.\"}");
                    return;
                }
                JProperty list = ((JObject)JToken.Parse(File.ReadAllText(file))).Properties().Single();
                IEnumerable<JToken> items = list.Value;
                if (parts.Length == 5)
                    items = items.Where(i => ((JObject)i).GetValue(parts[3], StringComparison.OrdinalIgnoreCase)?.ToString() == parts[4]);
                List<JToken> all = items.ToList();

                int limit = int.Parse(ctx.Request.QueryString["limit"] ?? "100");
                int offset = int.Parse(ctx.Request.QueryString["offset"] ?? "0");
                ctx.Response.AddHeader("X-Total-Count", all.Count.ToString());
                string body = new JObject { [list.Name] = new JArray(all.Skip(offset).Take(limit)) }.ToString(Newtonsoft.Json.Formatting.None);
                HttpServer.Reply(ctx, 200, parts[0].ToLowerInvariant() == "eschoolplus" ? "[" + body + "]" : body);
            });
        }
    }
}
