// Stands in for SIS Central's result receiver (a SIS Central request's return URL): it takes the pages the service
// posts to <returnUrl>/v1/sis/external/integrationresult/<resultID>, checks each post's OAuth 1.0 HMAC-SHA1 signature
// (RFC 5849) against the site ID and shared secret it was started with, answers 401 to a bad one, and stores each
// page's JSON as <folder>/<resultID>/page<N>.json (N counted per result ID), answering 201.
// Start: mono StandIns.exe siscentral <port> <siteID> <sharedSecret> <folder>
using System;
using System.IO;
using System.Net;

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
            if (!OAuth1Check.Valid(ctx.Request, siteID, sharedSecret, null, null))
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
    }
}
