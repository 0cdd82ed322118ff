// Stand-in program for the outside servers DataLink talks to (not the real services): each server
// answers, on a loopback port, only the requests DataLink's own code makes.
// Start: mono StandIns.exe <server> <port> [server arguments...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace StandIns
{
    public static class Program
    {
        /// <summary>The servers by name: each starts on the given port with the remaining arguments.</summary>
        public static readonly Dictionary<string, Func<int, string[], HttpServer>> Servers = new Dictionary<string, Func<int, string[], HttpServer>>
        {
            { "oneroster", OneRosterServer.Start },
            { "learn", LearnServer.Start },
            { "eschooldata", ESchoolDataServer.Start },
            { "master", MasterServer.Start },
            { "vendorlink", VendorLinkServer.Start },
            { "edfi", EdFiServer.Start },
            { "eschoolplus", ESchoolPlusServer.Start },
            { "illuminate", IlluminateServer.Start },
            { "informationnow", InformationNowServer.Start },
            { "siscentral", SisCentralServer.Start },
            { "s3", S3Server.Start },
            { "updates", UpdateFeed.Start },
        };

        public static int Main(string[] args)
        {
            if (args.Length < 2 || !Servers.ContainsKey(args[0]))
            {
                Console.Error.WriteLine("usage: StandIns <" + string.Join("|", Servers.Keys) + "> <port> [arguments...]");
                return 2;
            }
            var rest = new string[args.Length - 2];
            Array.Copy(args, 2, rest, 0, rest.Length);
            Servers[args[0]](int.Parse(args[1]), rest);
            Console.WriteLine(args[0] + " listening on 127.0.0.1:" + args[1]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }

    /// <summary>An HttpListener on one loopback port that hands each request to a handler.</summary>
    public class HttpServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        /// <param name="alsoOn">Further prefixes, such as a host name the code names ("https://name:443/").</param>
        public HttpServer(int port, Action<HttpListenerContext> handle, string scheme = "http", params string[] alsoOn)
        {
            listener.Prefixes.Add(scheme + "://127.0.0.1:" + port + "/");
            foreach (string prefix in alsoOn) listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); } catch { return; }
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try { handle(ctx); }
                        catch (Exception ex) { try { Reply(ctx, 500, ex.Message); } catch { } }
                    });
                }
            }) { IsBackground = true }.Start();
        }

        public static string Body(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) return reader.ReadToEnd();
        }

        public static void Reply(HttpListenerContext ctx, int status, string body, string contentType = "application/json")
        {
            var bytes = Encoding.UTF8.GetBytes(body ?? "");
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.OutputStream.Close();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
