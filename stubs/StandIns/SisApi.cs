// What the SIS web API stand-ins (OneRosterServer, LearnServer, ESchoolDataServer) share: the OAuth 2
// token endpoint with its bearer tokens, and the data files they answer from.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace StandIns
{
    public class SisApi
    {
        private readonly string clientId;
        private readonly string clientSecret;
        private readonly string dataFolder;
        private readonly ConcurrentDictionary<string, bool> tokens = new ConcurrentDictionary<string, bool>();

        /// <summary>args: client id, client secret, data folder.</summary>
        public SisApi(string[] args)
        {
            clientId = args[0];
            clientSecret = args[1];
            dataFolder = args[2];
        }

        /// <summary>
        /// A token request: the client id and secret come as HTTP Basic credentials. The right ones get
        /// a new bearer token, others 401 invalid_client.
        /// </summary>
        public void Token(HttpListenerContext ctx)
        {
            HttpServer.Body(ctx.Request);
            string basic = ctx.Request.Headers["Authorization"] ?? "";
            string expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(clientId + ":" + clientSecret));
            if (ctx.Request.HttpMethod != "POST" || basic != expected)
            {
                HttpServer.Reply(ctx, 401, "{\"error\":\"invalid_client\"}");
                return;
            }
            string token = Guid.NewGuid().ToString("N");
            tokens[token] = true;
            HttpServer.Reply(ctx, 200, new JObject { ["access_token"] = token, ["token_type"] = "bearer", ["expires_in"] = 3600 }.ToString(Newtonsoft.Json.Formatting.None));
        }

        /// <summary>Whether the request carries a bearer token this server issued.</summary>
        public bool Authorized(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"] ?? "";
            return header.StartsWith("Bearer ") && tokens.ContainsKey(header.Substring(7));
        }

        /// <summary>The data file for a resource path ("users/5/courses" is users/5/courses.json), or null.</summary>
        public JToken Load(string path)
        {
            string file = Path.Combine(dataFolder, path.Trim('/') + ".json");
            return File.Exists(file) ? JToken.Parse(File.ReadAllText(file)) : null;
        }

        /// <summary>The one list property of a collection file such as {"users":[...]}, or null.</summary>
        public static JProperty ListOf(JToken file)
        {
            JObject o = file as JObject;
            return o != null && o.Count == 1 && o.First is JProperty p && p.Value is JArray ? p : null;
        }
    }
}
