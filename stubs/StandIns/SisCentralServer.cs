// Stands in for SIS Central's result receiver (a SIS Central request's return URL): it takes the pages the service
// posts to <returnUrl>/v1/sis/external/integrationresult/<resultID>, checks each post's OAuth 1.0 HMAC-SHA1 signature
// (RFC 5849) against the site ID and shared secret it was started with, answers 401 to a bad one, and stores each
// page's JSON as <folder>/<resultID>/page<N>.json (N counted per result ID), answering 201.
// Start: mono StandIns.exe siscentral <port> <siteID> <sharedSecret> <folder>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace StandIns
{
    public class SisCentralServer
    {
        private const string ResultPath = "/v1/sis/external/integrationresult/";

        public static HttpServer Start(int port, string[] args)
        {
            var server = new SisCentralServer(args[0], args[1], args[2]);
            return new HttpServer(port, server.Handle);
        }

        private readonly string siteID, sharedSecret, folder;
        private readonly object gate = new object();

        public SisCentralServer(string siteID, string sharedSecret, string folder)
        {
            this.siteID = siteID;
            this.sharedSecret = sharedSecret;
            this.folder = folder;
        }

        public void Handle(HttpListenerContext ctx)
        {
            var path = ctx.Request.Url.AbsolutePath;
            if (ctx.Request.HttpMethod != "POST" || !path.StartsWith(ResultPath) || path.Length == ResultPath.Length)
            {
                HttpServer.Reply(ctx, 404, "Not found", "text/plain");
                return;
            }
            var body = HttpServer.Body(ctx.Request);
            if (!SignatureValid(ctx.Request))
            {
                HttpServer.Reply(ctx, 401, "Invalid OAuth signature", "text/plain");
                return;
            }
            var resultFolder = Path.Combine(folder, Uri.UnescapeDataString(path.Substring(ResultPath.Length)));
            lock (gate)
            {
                Directory.CreateDirectory(resultFolder);
                var n = Directory.GetFiles(resultFolder, "page*.json").Length + 1;
                File.WriteAllText(Path.Combine(resultFolder, "page" + n + ".json"), body);
            }
            HttpServer.Reply(ctx, 201, "{}");
        }

        /// <summary>RFC 5849 3.2: rebuilds the signature base string from the request and compares signatures.</summary>
        private bool SignatureValid(HttpListenerRequest request)
        {
            var header = request.Headers["Authorization"];
            if (header == null || !header.StartsWith("OAuth ", StringComparison.OrdinalIgnoreCase))
                return false;
            // 3.5.1: comma-separated name="value" pairs, both percent-encoded.
            var oauth = new List<KeyValuePair<string, string>>();
            foreach (var part in header.Substring(6).Split(','))
            {
                var eq = part.IndexOf('=');
                if (eq < 0) return false;
                var value = part.Substring(eq + 1).Trim();
                if (value.Length < 2 || value[0] != '"' || value[value.Length - 1] != '"') return false;
                oauth.Add(new KeyValuePair<string, string>(Uri.UnescapeDataString(part.Substring(0, eq).Trim()),
                    Uri.UnescapeDataString(value.Substring(1, value.Length - 2))));
            }
            var given = oauth.Where(p => p.Key == "oauth_signature").Select(p => p.Value).FirstOrDefault();
            var consumerKey = oauth.Where(p => p.Key == "oauth_consumer_key").Select(p => p.Value).FirstOrDefault();
            var method = oauth.Where(p => p.Key == "oauth_signature_method").Select(p => p.Value).FirstOrDefault();
            if (given == null || consumerKey != siteID || method != "HMAC-SHA1")
                return false;

            // 3.4.1.3: the query's parameters and the header's (without realm and the signature); a JSON body is not signed.
            var parameters = oauth.Where(p => p.Key != "realm" && p.Key != "oauth_signature").ToList();
            var query = request.Url.Query.TrimStart('?');
            foreach (var pair in query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=');
                parameters.Add(new KeyValuePair<string, string>(FormDecode(eq < 0 ? pair : pair.Substring(0, eq)), FormDecode(eq < 0 ? "" : pair.Substring(eq + 1))));
            }
            var normalized = string.Join("&", parameters
                .Select(p => new KeyValuePair<string, string>(Encode(p.Key), Encode(p.Value)))
                .OrderBy(p => p.Key, StringComparer.Ordinal).ThenBy(p => p.Value, StringComparer.Ordinal)
                .Select(p => p.Key + "=" + p.Value));
            // 3.4.1.2: scheme and host lower case, the port only when not the default.
            var url = request.Url;
            var baseUri = url.Scheme.ToLowerInvariant() + "://" + url.Host.ToLowerInvariant() + (url.IsDefaultPort ? "" : ":" + url.Port) + url.AbsolutePath;
            var baseString = request.HttpMethod.ToUpperInvariant() + "&" + Encode(baseUri) + "&" + Encode(normalized);
            // 3.4.2: key is the encoded client secret and token secret (none here) joined by "&".
            using (var hmac = new HMACSHA1(Encoding.ASCII.GetBytes(Encode(sharedSecret) + "&")))
            {
                var expected = Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(baseString)));
                return expected == given;
            }
        }

        /// <summary>RFC 5849 3.6: every byte but the unreserved characters as %XX, upper-case hex, over UTF-8.</summary>
        private static string Encode(string text)
        {
            var sb = new StringBuilder();
            foreach (var b in Encoding.UTF8.GetBytes(text ?? ""))
            {
                if ((b >= 'A' && b <= 'Z') || (b >= 'a' && b <= 'z') || (b >= '0' && b <= '9') || b == '-' || b == '.' || b == '_' || b == '~')
                    sb.Append((char)b);
                else
                    sb.Append('%').Append(b.ToString("X2"));
            }
            return sb.ToString();
        }

        private static string FormDecode(string text)
        {
            return Uri.UnescapeDataString(text.Replace('+', ' '));
        }
    }
}
