// Stands in for a OneRoster 1.1 REST server (the learningdata/v1 collections OneRosterExecuter reads).
// Start: mono StandIns.exe oneroster <port> <client id> <client secret> <data folder>
// The data folder holds one file per collection, as the collection answers: orgs.json {"orgs":[...]},
// students.json {"users":[...]}, courses.json, classes.json, enrollments.json.
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace StandIns
{
    public static class OneRosterServer
    {
        private const string prefix = "/learningdata/v1/";

        public static HttpServer Start(int port, string[] args)
        {
            SisApi api = new SisApi(args);
            return new HttpServer(port, ctx =>
            {
                string path = ctx.Request.Url.AbsolutePath;
                if (path == "/token")
                {
                    api.Token(ctx);
                    return;
                }
                if (!api.Authorized(ctx.Request))
                {
                    HttpServer.Reply(ctx, 401, "{\"imsx_codeMajor\":\"failure\",\"imsx_description\":\"Unauthorized\"}");
                    return;
                }
                JProperty list = path.StartsWith(prefix) ? SisApi.ListOf(api.Load(path.Substring(prefix.Length))) : null;
                if (list == null)
                {
                    HttpServer.Reply(ctx, 404, "{\"imsx_codeMajor\":\"failure\",\"imsx_description\":\"Unknown object\"}");
                    return;
                }
                // Paging: limit (100 when absent) records from offset (0 when absent); the total in X-Total-Count.
                JArray all = (JArray)list.Value;
                int limit = int.Parse(ctx.Request.QueryString["limit"] ?? "100");
                int offset = int.Parse(ctx.Request.QueryString["offset"] ?? "0");
                ctx.Response.AddHeader("X-Total-Count", all.Count.ToString());
                HttpServer.Reply(ctx, 200, new JObject { [list.Name] = new JArray(all.Skip(offset).Take(limit)) }.ToString(Newtonsoft.Json.Formatting.None));
            });
        }
    }
}
