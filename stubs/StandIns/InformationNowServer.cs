// Stands in for the InformationNow API, the parts InformationNowQueryExecuter reads: the token
// call, then GETs carrying "Authorization: Session <token>" and the application's ApplicationKey header.
// Start: mono StandIns.exe informationnow <port> <user name> <password> <application key> <data folder>
// The executer is given the URL http://127.0.0.1:<port>/api. POST /api/token takes the user name and password
// as HTTP Basic credentials and ApplicationKey=<key> as the form body. The data folder holds one file per
// resource path under /api/, named in lower case, as the resource answers (whole arrays, no paging):
// schools.json, students.json, students/<id>/acadsessions.json, import/persons/<id>.json,
// <session id>/sections.json, ...; persons/<id>/photo.jpg answers as an image.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;

namespace StandIns
{
    public static class InformationNowServer
    {
        private const string prefix = "/api/";

        public static HttpServer Start(int port, string[] args)
        {
            string userName = args[0], password = args[1], applicationKey = args[2], dataFolder = args[3];
            var tokens = new ConcurrentDictionary<string, bool>();
            return new HttpServer(port, ctx =>
            {
                string path = ctx.Request.Url.AbsolutePath;
                if (path.Equals(prefix + "token", StringComparison.OrdinalIgnoreCase))
                {
                    string body = HttpServer.Body(ctx.Request);
                    string basic = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + password));
                    if (ctx.Request.HttpMethod != "POST" || ctx.Request.Headers["Authorization"] != basic
                        || Array.IndexOf(body.Split('&'), "ApplicationKey=" + Uri.EscapeDataString(applicationKey)) < 0)
                    {
                        HttpServer.Reply(ctx, 401, "{\"error\":\"invalid_client\"}");
                        return;
                    }
                    string token = Guid.NewGuid().ToString("N");
                    tokens[token] = true;
                    HttpServer.Reply(ctx, 200, new JObject { ["access_token"] = token, ["token_type"] = "Session", ["expires_in"] = 3600 }.ToString(Newtonsoft.Json.Formatting.None));
                    return;
                }
                string authorization = ctx.Request.Headers["Authorization"] ?? "";
                if (!authorization.StartsWith("Session ") || !tokens.ContainsKey(authorization.Substring(8)) || ctx.Request.Headers["ApplicationKey"] != applicationKey)
                {
                    HttpServer.Reply(ctx, 401, "{\"Message\":\"Authorization has been denied for this request.\"}");
                    return;
                }
                string resource = path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? Path.Combine(dataFolder, Uri.UnescapeDataString(path.Substring(prefix.Length)).Trim('/').ToLowerInvariant()) : null;
                if (resource != null && File.Exists(resource + ".json"))
                    HttpServer.Reply(ctx, 200, File.ReadAllText(resource + ".json"));
                else if (resource != null && File.Exists(resource + ".jpg"))
                {
                    byte[] image = File.ReadAllBytes(resource + ".jpg");
                    ctx.Response.ContentType = "image/jpeg";
                    ctx.Response.ContentLength64 = image.Length;
                    ctx.Response.OutputStream.Write(image, 0, image.Length);
                    ctx.Response.OutputStream.Close();
                }
                else
                    HttpServer.Reply(ctx, 404, "{\"Message\":\"No HTTP resource was found that matches the request URI.\"}");
            });
        }
    }
}
