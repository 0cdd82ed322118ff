using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

[assembly: InternalsVisibleTo("DataLink.Tests")]

namespace DataLinkSharedClasses
{
    /// <summary>
    /// OAuth 2.0 token requests for the web API executers, and OAuth 1.0 (RFC 5849) HMAC-SHA1
    /// signed requests for Illuminate, eSchoolPlus and the SIS Central result upload.
    /// </summary>
    public static class OAuth
    {
        // The callers compare the token calls' answer with this text, ignoring case.
        private const string tokenError = "Error getting the JSON";

        // Nonce and timestamp of each signed request. Only the tests replace them, to sign a
        // request whose signature is known.
        internal static Func<string> newNonce = () => Guid.NewGuid().ToString("N");
        internal static Func<string> newTimestamp = () =>
            ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds).ToString();

        /// <summary>
        /// POSTs the form body to the token endpoint with the id and secret as HTTP Basic
        /// credentials, and returns the endpoint's JSON text.
        /// </summary>
        public static string getOauth2Token(string url, string id, string secret, string body)
        {
            return postForm(url, basicAuthorization(id, secret), body);
        }

        /// <summary>
        /// The authorization code grant: as getOauth2Token, with the code added to the body.
        /// </summary>
        public static string getOauth2TokenUsingAuthCode(string url, string id, string secret, string code, string body)
        {
            return postForm(url, basicAuthorization(id, secret), body + "&code=" + UrlEncode(code));
        }

        /// <summary>
        /// The ProgressBook token endpoint takes the client id and secret as form fields of the
        /// body rather than as Basic credentials.
        /// </summary>
        public static string getVendorLinkToken(string url, string id, string secret, string body)
        {
            return postForm(url, null, body + "&client_id=" + UrlEncode(id) + "&client_secret=" + UrlEncode(secret));
        }

        /// <summary>
        /// Percent-encodes every byte of the UTF-8 text except the RFC 3986 unreserved characters
        /// (A-Z a-z 0-9 - . _ ~), as OAuth 1.0 signing and form bodies need. Null gives "".
        /// </summary>
        public static string UrlEncode(string value)
        {
            StringBuilder encoded = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(value ?? ""))
            {
                if ((b >= 'A' && b <= 'Z') || (b >= 'a' && b <= 'z') || (b >= '0' && b <= '9') || b == '-' || b == '.' || b == '_' || b == '~')
                    encoded.Append((char)b);
                else
                    encoded.Append('%').Append(b.ToString("X2"));
            }
            return encoded.ToString();
        }

        /// <summary>
        /// Sends a signed request and returns the response body. An error status or a failed
        /// connection throws WebException, which the callers catch.
        /// </summary>
        public static byte[] Download(string method, string signatureMethod, string url, string consumerKey, string consumerSecret, string token, string tokenSecret)
        {
            HttpWebRequest request = buildRequest(method, signatureMethod, url, consumerKey, consumerSecret, token, tokenSecret, "");
            using (WebResponse response = request.GetResponse())
            using (MemoryStream body = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(body);
                return body.ToArray();
            }
        }

        /// <summary>
        /// Sends a signed request carrying a JSON body. The response comes back for error statuses
        /// too; null means there was no response at all.
        /// </summary>
        public static HttpWebResponse uploadToUrl(string method, string signatureMethod, string url, string key, string secret, string token, string tokenSecret, string body)
        {
            try
            {
                return (HttpWebResponse)buildRequest(method, signatureMethod, url, key, secret, token, tokenSecret, body).GetResponse();
            }
            catch (WebException e)
            {
                return (HttpWebResponse)e.Response;
            }
        }

        /// <summary>
        /// Makes a request signed per RFC 5849: the oauth_* parameters go in an "OAuth"
        /// Authorization header, and the signature covers the method, the URL without its query,
        /// and the query's parameters together with the oauth_* ones. An empty token is left out.
        /// A non-empty body is written as JSON, which is not part of the signature.
        /// </summary>
        public static HttpWebRequest buildRequest(string method, string signatureMethod, string url, string consumerKey, string consumerSecret, string token, string tokenSecret, string body)
        {
            if (signatureMethod != "HMAC-SHA1")
                throw new NotSupportedException("OAuth signature method " + signatureMethod);

            List<KeyValuePair<string, string>> oauthParameters = new List<KeyValuePair<string, string>>();
            oauthParameters.Add(new KeyValuePair<string, string>("oauth_consumer_key", consumerKey));
            oauthParameters.Add(new KeyValuePair<string, string>("oauth_nonce", newNonce()));
            oauthParameters.Add(new KeyValuePair<string, string>("oauth_signature_method", signatureMethod));
            oauthParameters.Add(new KeyValuePair<string, string>("oauth_timestamp", newTimestamp()));
            if (!string.IsNullOrEmpty(token))
                oauthParameters.Add(new KeyValuePair<string, string>("oauth_token", token));

            // RFC 5849 3.4.1.3: the query's parameters, decoded, are signed with the oauth ones.
            List<KeyValuePair<string, string>> signed = new List<KeyValuePair<string, string>>(oauthParameters);
            int queryStart = url.IndexOf('?');
            if (queryStart >= 0)
            {
                foreach (string pair in url.Substring(queryStart + 1).Split('&'))
                {
                    if (pair == "")
                        continue;
                    int equals = pair.IndexOf('=');
                    string name = equals < 0 ? pair : pair.Substring(0, equals);
                    string value = equals < 0 ? "" : pair.Substring(equals + 1);
                    signed.Add(new KeyValuePair<string, string>(formDecode(name), formDecode(value)));
                }
            }
            string normalized = string.Join("&", signed
                .Select(p => new KeyValuePair<string, string>(UrlEncode(p.Key), UrlEncode(p.Value)))
                .OrderBy(p => p.Key, StringComparer.Ordinal).ThenBy(p => p.Value, StringComparer.Ordinal)
                .Select(p => p.Key + "=" + p.Value));

            Uri uri = new Uri(url);
            string baseUri = uri.Scheme.ToLowerInvariant() + "://" + uri.Host.ToLowerInvariant()
                + (uri.IsDefaultPort ? "" : ":" + uri.Port) + uri.AbsolutePath;
            string baseString = method.ToUpperInvariant() + "&" + UrlEncode(baseUri) + "&" + UrlEncode(normalized);

            string signature;
            using (HMACSHA1 hmac = new HMACSHA1(Encoding.ASCII.GetBytes(UrlEncode(consumerSecret) + "&" + UrlEncode(tokenSecret))))
            {
                signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(baseString)));
            }
            oauthParameters.Add(new KeyValuePair<string, string>("oauth_signature", signature));

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Headers.Add("Authorization", "OAuth " + string.Join(", ",
                oauthParameters.Select(p => UrlEncode(p.Key) + "=\"" + UrlEncode(p.Value) + "\"")));
            if (!string.IsNullOrEmpty(body))
            {
                byte[] data = Encoding.UTF8.GetBytes(body);
                request.ContentType = "application/json";
                request.ContentLength = data.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
            }
            return request;
        }

        private static string formDecode(string text)
        {
            return Uri.UnescapeDataString(text.Replace('+', ' '));
        }

        private static string basicAuthorization(string id, string secret)
        {
            return "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(id + ":" + secret));
        }

        /// <summary>
        /// POSTs a form body and returns the answer's text. An error status still answers with
        /// the endpoint's JSON (a refused secret gives {"error":"invalid_client"}, which holds no
        /// access_token); no answer, or an empty one, gives the error text.
        /// </summary>
        private static string postForm(string url, string authorization, string body)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                request.Accept = "application/json";
                if (authorization != null)
                    request.Headers.Add("Authorization", authorization);
                byte[] data = Encoding.UTF8.GetBytes(body);
                request.ContentLength = data.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }

                WebResponse response;
                try
                {
                    response = request.GetResponse();
                }
                catch (WebException e) when (e.Response != null)
                {
                    response = e.Response;
                }
                using (response)
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    string text = reader.ReadToEnd();
                    return text != "" ? text : tokenError;
                }
            }
            catch (Exception)
            {
                return tokenError;
            }
        }
    }
}
