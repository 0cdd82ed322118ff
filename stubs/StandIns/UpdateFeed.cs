// Stands in for DataLink's update feed, https://dl.datalink-updates.example/DataLinkVersion.xml (TallaNix's
// UpdateChecker): it serves the <DataLink><version/><url/></DataLink> file it is given, read at each request.
// The host name is pointed at 127.0.0.1 by an /etc/hosts entry; the checker asks port 443, over TLS with the
// certificate of stubs/make-test-ca.sh.
// Start: mono StandIns.exe updates 443 <DataLinkVersion.xml>
using System.IO;
using System.Net;

namespace StandIns
{
    public static class UpdateFeed
    {
        public const string Host = "dl.datalink-updates.example";

        public static HttpServer Start(int port, string[] args)
        {
            var feedPath = args[0];
            return new HttpServer(port, ctx =>
            {
                if (ctx.Request.Url.AbsolutePath == "/DataLinkVersion.xml")
                    HttpServer.Reply(ctx, 200, File.ReadAllText(feedPath), "text/xml");
                else
                    HttpServer.Reply(ctx, 404, "Not found", "text/plain");
            }, "https", "https://" + Host + ":" + port + "/");
        }
    }
}
