// Stands in for the Blackboard Learn public REST API (v1), the parts LearnQueryExecuter reads.
// Start: mono StandIns.exe learn <port> <client id> <client secret> <data folder> [page size, 100 when absent]
// The data folder holds one file per collection path, as the collection answers ({"results":[...]}):
// courses.json, users.json, terms.json, users/<user id>/courses.json, courses/<course id>/gradebook/columns.json,
// courses/<course id>/gradebook/users/<user id>.json. One item is asked for as <collection>/<id> or
// <collection>/<field>:<value> (e.g. users/userName:jdoe, courses/externalId:ENG-101).
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace StandIns
{
    public static class LearnServer
    {
        private const string prefix = "/learn/api/public/v1/";

        public static HttpServer Start(int port, string[] args)
        {
            SisApi api = new SisApi(args);
            int pageSize = args.Length > 3 ? int.Parse(args[3]) : 100;
            return new HttpServer(port, ctx =>
            {
                string path = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath);
                if (path == prefix + "oauth2/token")
                {
                    api.Token(ctx);
                    return;
                }
                if (!api.Authorized(ctx.Request))
                {
                    HttpServer.Reply(ctx, 401, "{\"status\":401,\"message\":\"Bearer token is invalid\"}");
                    return;
                }
                if (!path.StartsWith(prefix))
                {
                    HttpServer.Reply(ctx, 404, "{\"status\":404,\"message\":\"Not found\"}");
                    return;
                }
                string resource = path.Substring(prefix.Length);
                JToken collection = api.Load(resource);
                if (collection != null)
                {
                    // Paging: limit records (the page size when absent) from offset; paging.nextPage
                    // only while more follow.
                    JArray all = (JArray)collection["results"];
                    int limit = int.Parse(ctx.Request.QueryString["limit"] ?? pageSize.ToString());
                    int offset = int.Parse(ctx.Request.QueryString["offset"] ?? "0");
                    JObject page = new JObject { ["results"] = new JArray(all.Skip(offset).Take(limit)) };
                    if (offset + limit < all.Count)
                        page["paging"] = new JObject { ["nextPage"] = path + "?offset=" + (offset + limit) + (ctx.Request.QueryString["limit"] != null ? "&limit=" + limit : "") };
                    HttpServer.Reply(ctx, 200, page.ToString(Newtonsoft.Json.Formatting.None));
                    return;
                }
                // One item of a collection, by id or by <field>:<value>.
                int slash = resource.LastIndexOf('/');
                JToken parent = slash > 0 ? api.Load(resource.Substring(0, slash)) : null;
                string key = resource.Substring(slash + 1);
                string field = key.Contains(":") ? key.Substring(0, key.IndexOf(':')) : "id";
                string value = key.Contains(":") ? key.Substring(key.IndexOf(':') + 1) : key;
                JToken item = parent == null ? null : parent["results"].FirstOrDefault(i => (string)i[field] == value);
                if (item == null)
                    HttpServer.Reply(ctx, 404, "{\"status\":404,\"message\":\"Not found\"}");
                else
                    HttpServer.Reply(ctx, 200, item.ToString(Newtonsoft.Json.Formatting.None));
            });
        }
    }
}
