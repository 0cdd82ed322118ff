/*
 * Checks the OAuth helpers against loopback HTTP listeners that each answer one request. The
 * signing test pins the static nonce and timestamp generators so the HMAC-SHA1 signature is fixed,
 * captures the Authorization header the listener receives, and restores the generators afterwards.
 * The token test shows that a refusal body is handed back as text, and that an unreachable
 * endpoint gives a fixed error string.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using DataLinkSharedClasses;
using Xunit;

namespace DataLink.Tests
{
    public class OAuthTests
    {
        // RFC 5849 section 1.2's request (credentials, nonce, timestamp, query), sent to loopback.
        // The expected signature was computed with python3's hmac/hashlib over the RFC 5849 base
        // string for http://127.0.0.1:18381/photos; the same script gives the RFC's own
        // "MdpQcU8iPSUjWoN/UDMsK2sui9I=" for http://photos.example.net/photos.
        [Fact]
        public async Task Download_SignsQueryParametersPerRfc5849()
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:18381/");
            listener.Start();
            // The generators are static and shared, so the originals are kept here for the finally
            // block.
            Func<string> nonce = OAuth.newNonce, timestamp = OAuth.newTimestamp;
            try
            {
                OAuth.newNonce = () => "chapoH";
                OAuth.newTimestamp = () => "137131202";
                string authorization = null;
                // The listener answers one request on another thread while Download blocks this
                // one. Its handler records the header and sends back a small JSON body.
                Task serve = listener.GetContextAsync().ContinueWith(t =>
                {
                    authorization = t.Result.Request.Headers["Authorization"];
                    byte[] body = Encoding.ASCII.GetBytes("{\"ok\":1}");
                    t.Result.Response.OutputStream.Write(body, 0, body.Length);
                    t.Result.Response.Close();
                });

                byte[] result = OAuth.Download("GET", "HMAC-SHA1", "http://127.0.0.1:18381/photos?file=vacation.jpg&size=original",
                    "dpf43f3p2l4k3l03", "kd94hf93k423kf44", "nnch734d00sl2jdk", "pfkkdhi9sl3r4s00");
                // Awaiting the handler makes sure authorization has been assigned before it is
                // checked.
                await serve;

                Assert.Equal("{\"ok\":1}", Encoding.ASCII.GetString(result));
                Assert.StartsWith("OAuth ", authorization);
                // The base64 signature is percent-encoded in the header, so its trailing "="
                // appears as %3D.
                Assert.Contains("oauth_signature=\"FFPEeApD5F8k8VyXfBZZRAhJdug%3D\"", authorization);
            }
            finally
            {
                OAuth.newNonce = nonce;
                OAuth.newTimestamp = timestamp;
                listener.Close();
            }
        }

        // A refused secret answers with the endpoint's JSON (the executers then find no token and
        // testConnection reports it); an endpoint that does not answer gives the error text.
        [Fact]
        public async Task TokenCalls_ReturnRefusalJsonOrErrorText()
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:18382/");
            listener.Start();
            try
            {
                Task serve = listener.GetContextAsync().ContinueWith(t =>
                {
                    // A 401 status with a JSON body: getOauth2Token returns the body rather than
                    // failing.
                    t.Result.Response.StatusCode = 401;
                    byte[] body = Encoding.ASCII.GetBytes("{\"error\":\"invalid_client\"}");
                    t.Result.Response.OutputStream.Write(body, 0, body.Length);
                    t.Result.Response.Close();
                });
                Assert.Equal("{\"error\":\"invalid_client\"}",
                    OAuth.getOauth2Token("http://127.0.0.1:18382/token", "id", "wrong", "grant_type=client_credentials"));
                await serve;
            }
            finally
            {
                listener.Close();
            }

            // The port is taken and then released, so connecting to it is refused. Each of the
            // three token calls then returns the same fixed text.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)closed.LocalEndpoint).Port + "/token";
            closed.Stop();
            Assert.Equal("Error getting the JSON", OAuth.getOauth2Token(url, "id", "secret", "grant_type=client_credentials"));
            Assert.Equal("Error getting the JSON", OAuth.getOauth2TokenUsingAuthCode(url, "id", "secret", "code", "grant_type=authorization_code"));
            Assert.Equal("Error getting the JSON", OAuth.getVendorLinkToken(url, "id", "secret", "grant_type=client_credentials&scope=vendorlink"));
        }
    }
}
