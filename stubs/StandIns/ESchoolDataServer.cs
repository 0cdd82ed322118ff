// Stands in for the eSchoolData v1 API, the parts eSchoolDataQueryExecuter reads.
// Start: mono StandIns.exe eschooldata <port> <client id> <client secret> <data folder>
// The executer is given the URL http://127.0.0.1:<port>/api/v1. The data folder holds one file per
// resource path, named in lower case, as the resource answers without its pagingInfo:
// students.json {"students":[...]}, sections/12/assignments.json {"assignments":[...]},
// students/5/programinfo.json (one object, not paged), ...
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace StandIns
{
    public static class ESchoolDataServer
    {
        private const string prefix = "/api/v1/";
        private static readonly string[] pagingParameters = { "pageNo", "pageSize", "sortField", "sortDirection" };

        public static HttpServer Start(int port, string[] args)
        {
            SisApi api = new SisApi(args);
            return new HttpServer(port, ctx =>
            {
                string path = ctx.Request.Url.AbsolutePath;
                if (path.Equals(prefix + "auth/token", StringComparison.OrdinalIgnoreCase))
                {
                    api.Token(ctx);
                    return;
                }
                if (!api.Authorized(ctx.Request))
                {
                    HttpServer.Reply(ctx, 401, "{\"message\":\"Authorization has been denied for this request.\"}");
                    return;
                }
                // Routes are not case sensitive (the executer asks for both markingPeriods and markingperiods).
                JToken file = path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? api.Load(path.Substring(prefix.Length).ToLowerInvariant()) : null;
                if (file == null)
                {
                    HttpServer.Reply(ctx, 404, "{\"message\":\"No HTTP resource was found that matches the request URI.\"}");
                    return;
                }
                JProperty list = SisApi.ListOf(file);
                if (list == null)
                {
                    HttpServer.Reply(ctx, 200, file.ToString(Newtonsoft.Json.Formatting.None));
                    return;
                }

                var query = ctx.Request.QueryString;
                Func<string, string> first = name => query.GetValues(name)?[0];
                IEnumerable<JToken> items = list.Value;
                // Any other parameter filters on the field of that name; sortField and sortDirection order.
                List<string> others = query.AllKeys.Where(k => k != null && !pagingParameters.Contains(k)).ToList();
                foreach (string name in others)
                    items = items.Where(i => ((JObject)i).GetValue(name, StringComparison.OrdinalIgnoreCase)?.ToString() is string v ? v == first(name) : true);
                if (first("sortField") != null)
                {
                    Func<JToken, string> sortKey = i => ((JObject)i).GetValue(first("sortField"), StringComparison.OrdinalIgnoreCase)?.ToString();
                    items = first("sortDirection") == "Descending" ? items.OrderByDescending(sortKey, StringComparer.Ordinal) : items.OrderBy(sortKey, StringComparer.Ordinal);
                }
                List<JToken> all = items.ToList();

                // Paging: pageSize records (100 when absent) of page pageNo (from 1); pagingInfo holds full
                // page URLs, nextPage null on the last page.
                int pageSize = int.Parse(first("pageSize") ?? "100");
                int pageNo = int.Parse(first("pageNo") ?? "1");
                int pageCount = Math.Max(1, (all.Count + pageSize - 1) / pageSize);
                string rest = string.Concat(others.Concat(new[] { "sortField", "sortDirection" }.Where(k => first(k) != null))
                    .Select(k => "&" + Uri.EscapeDataString(k) + "=" + Uri.EscapeDataString(first(k))));
                Func<int, string> pageUrl = n => "http://" + ctx.Request.Url.Authority + path + "?pageNo=" + n + "&pageSize=" + pageSize + rest;
                JObject page = new JObject
                {
                    [list.Name] = new JArray(all.Skip((pageNo - 1) * pageSize).Take(pageSize)),
                    ["pagingInfo"] = new JObject
                    {
                        ["firstPage"] = pageUrl(1),
                        ["lastPage"] = pageUrl(pageCount),
                        ["nextPage"] = pageNo < pageCount ? pageUrl(pageNo + 1) : null,
                        ["pageNo"] = pageNo,
                        ["pageCount"] = pageCount,
                        ["pageSize"] = pageSize,
                        ["totalCount"] = all.Count
                    }
                };
                HttpServer.Reply(ctx, 200, page.ToString(Newtonsoft.Json.Formatting.None));
            });
        }
    }
}
