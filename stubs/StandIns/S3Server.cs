// Stands in for Amazon S3, the upload target of a data set run (RunningDataSet, an upload setting's
// s3://<region>/<bucket>/<folder>): it stores each object PUT to it, path style (/<bucket>/<key>), under
// <folder>/<bucket>/<key> and answers 200 with the object's MD5 as ETag. Signatures are not checked.
// The AWS SDK is pointed at it by its endpoint setting (AWS_ENDPOINT_URL_S3=http://127.0.0.1:<port>).
// Start: mono StandIns.exe s3 <port> <folder>
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace StandIns
{
    public static class S3Server
    {
        public static HttpServer Start(int port, string[] args)
        {
            var root = args[0];
            return new HttpServer(port, ctx =>
            {
                var path = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath).TrimStart('/');
                if (ctx.Request.HttpMethod != "PUT" || path.IndexOf('/') < 1)
                {
                    HttpServer.Reply(ctx, 501, "<Error><Code>NotImplemented</Code></Error>", "application/xml");
                    return;
                }
                byte[] body;
                using (var buffer = new MemoryStream())
                {
                    ctx.Request.InputStream.CopyTo(buffer);
                    body = buffer.ToArray();
                }
                var sha256 = ctx.Request.Headers["x-amz-content-sha256"] ?? "";
                if (sha256.StartsWith("STREAMING-") || (ctx.Request.Headers["Content-Encoding"] ?? "").Contains("aws-chunked"))
                    body = Unchunk(body);
                var file = Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllBytes(file, body);
                using (var md5 = MD5.Create())
                    ctx.Response.Headers["ETag"] = "\"" + BitConverter.ToString(md5.ComputeHash(body)).Replace("-", "").ToLowerInvariant() + "\"";
                HttpServer.Reply(ctx, 200, "", "application/xml");
            });
        }

        /// <summary>The data of an aws-chunked body: "size-in-hex[;chunk-signature=...]\r\n data \r\n" up to a
        /// chunk of size 0, then trailing headers (checksums), which are dropped.</summary>
        private static byte[] Unchunk(byte[] body)
        {
            var data = new MemoryStream();
            int at = 0;
            while (at < body.Length)
            {
                int lineEnd = IndexOf(body, at);
                var header = Encoding.ASCII.GetString(body, at, lineEnd - at);
                int size = Convert.ToInt32(header.Split(';')[0].Trim(), 16);
                if (size == 0) break;
                data.Write(body, lineEnd + 2, size);
                at = lineEnd + 2 + size + 2;
            }
            return data.ToArray();
        }

        private static int IndexOf(byte[] body, int from)
        {
            for (int i = from; i + 1 < body.Length; i++)
                if (body[i] == '\r' && body[i + 1] == '\n') return i;
            return body.Length;
        }
    }
}
