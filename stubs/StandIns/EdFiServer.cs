// Stands in for the Ed-Fi ODS/API sign-in that EdFiQueryExecuter makes: an authorization code from
// https://api.ed-fi.org/api/oauth/authorize, then a bearer token for it from https://api.ed-fi.org/api/oauth/token.
// Answered over TLS (/etc/hosts points the name here and stubs/make-test-ca.sh makes the certificate).
// Start: mono StandIns.exe edfi 443 <app key> <app secret>
// Both calls carry the app key and secret as HTTP Basic credentials; a code is good for one token.
// vendorlink and edfi share 127.0.0.1:443 when started in one process (as the tests do); as two processes,
// only one of them can hold it.
using System;
using System.Collections.Concurrent;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIns
{
    public static class EdFiServer
    {
        public static HttpServer Start(int port, string[] args)
        {
            string expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(args[0] + ":" + args[1]));
            var codes = new ConcurrentDictionary<string, bool>();
            return new HttpServer(port, ctx =>
            {
                var form = VendorLinkServer.Form(HttpServer.Body(ctx.Request));
                Func<string, string> field = name => form.ContainsKey(name) ? form[name] : null;
                string path = ctx.Request.Url.AbsolutePath;
                bool dummy;
                if (ctx.Request.HttpMethod != "POST" || (path != "/api/oauth/authorize" && path != "/api/oauth/token"))
                    HttpServer.Reply(ctx, 404, "");
                else if (ctx.Request.Headers["Authorization"] != expected)
                    HttpServer.Reply(ctx, 401, "{\"error\":\"invalid_client\"}");
                else if (path == "/api/oauth/authorize")
                {
                    if (!string.Equals(field("Response_type"), "code", StringComparison.OrdinalIgnoreCase))
                    {
                        HttpServer.Reply(ctx, 400, "{\"error\":\"unsupported_response_type\"}");
                        return;
                    }
                    string code = Guid.NewGuid().ToString("N");
                    codes[code] = true;
                    HttpServer.Reply(ctx, 200, new JObject { ["code"] = code }.ToString(Formatting.None));
                }
                else if (field("grant_type") != "authorization_code" || field("code") == null || !codes.TryRemove(field("code"), out dummy))
                    HttpServer.Reply(ctx, 400, "{\"error\":\"invalid_grant\"}");
                else
                    HttpServer.Reply(ctx, 200, new JObject { ["access_token"] = Guid.NewGuid().ToString("N"), ["expires_in"] = 3600, ["token_type"] = "bearer" }.ToString(Formatting.None));
            }, "https", "https://api.ed-fi.org:" + port + "/");
        }
    }
}
