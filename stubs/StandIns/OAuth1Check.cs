// What the OAuth 1.0 signed stand-ins (ESchoolPlusServer, IlluminateServer, SisCentralServer) share: the RFC 5849 check of
// an HMAC-SHA1 signed request (Authorization: OAuth header), as the API providers make it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace StandIns
{
    public static class OAuth1Check
    {
        /// <summary>
        /// Whether the request is signed with HMAC-SHA1 by this consumer (and, when token is given, this
        /// token; two-legged requests carry no oauth_token) per RFC 5849 3.4: the signature base string is the
        /// method, the base URI and the normalized query and oauth_* parameters, the key the two secrets.
        /// </summary>
        public static bool Valid(HttpListenerRequest request, string consumerKey, string consumerSecret, string token, string tokenSecret)
        {
            string header = request.Headers["Authorization"] ?? "";
            if (!header.StartsWith("OAuth ", StringComparison.OrdinalIgnoreCase))
                return false;
            var oauth = new Dictionary<string, string>();
            foreach (string part in header.Substring(6).Split(','))
            {
                string p = part.Trim();
                int equals = p.IndexOf('=');
                if (equals < 0 || p.Length < equals + 3 || p[equals + 1] != '"' || p[p.Length - 1] != '"')
                    return false;
                oauth[Uri.UnescapeDataString(p.Substring(0, equals))] = Uri.UnescapeDataString(p.Substring(equals + 2, p.Length - equals - 3));
            }
            oauth.Remove("realm");
            string signature;
            if (!oauth.TryGetValue("oauth_signature", out signature) || !oauth.ContainsKey("oauth_nonce") || !oauth.ContainsKey("oauth_timestamp")
                || Get(oauth, "oauth_signature_method") != "HMAC-SHA1" || Get(oauth, "oauth_consumer_key") != consumerKey
                || Get(oauth, "oauth_token") != token || (oauth.ContainsKey("oauth_version") && oauth["oauth_version"] != "1.0"))
                return false;
            oauth.Remove("oauth_signature");

            // RFC 5849 3.4.1.3: the query's parameters, form-decoded, with the oauth_* ones.
            string raw = request.RawUrl;
            int queryStart = raw.IndexOf('?');
            var parameters = oauth.ToList();
            if (queryStart >= 0)
            {
                foreach (string pair in raw.Substring(queryStart + 1).Split('&').Where(s => s != ""))
                {
                    int equals = pair.IndexOf('=');
                    parameters.Add(new KeyValuePair<string, string>(FormDecode(equals < 0 ? pair : pair.Substring(0, equals)),
                        equals < 0 ? "" : FormDecode(pair.Substring(equals + 1))));
                }
            }
            string normalized = string.Join("&", parameters.Select(p => new KeyValuePair<string, string>(Encode(p.Key), Encode(p.Value)))
                .OrderBy(p => p.Key, StringComparer.Ordinal).ThenBy(p => p.Value, StringComparer.Ordinal).Select(p => p.Key + "=" + p.Value));
            Uri url = request.Url;
            string baseUri = url.Scheme.ToLowerInvariant() + "://" + url.Host.ToLowerInvariant() + (url.IsDefaultPort ? "" : ":" + url.Port)
                + (queryStart >= 0 ? raw.Substring(0, queryStart) : raw);
            string baseString = request.HttpMethod.ToUpperInvariant() + "&" + Encode(baseUri) + "&" + Encode(normalized);
            using (var hmac = new HMACSHA1(Encoding.ASCII.GetBytes(Encode(consumerSecret) + "&" + Encode(tokenSecret ?? ""))))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(baseString))) == signature;
            }
        }

        private static string Get(Dictionary<string, string> values, string name)
        {
            string value;
            return values.TryGetValue(name, out value) ? value : null;
        }

        private static string FormDecode(string text)
        {
            return Uri.UnescapeDataString(text.Replace('+', ' '));
        }

        /// <summary>RFC 3986 percent-encoding of the UTF-8 bytes, all but the unreserved characters.</summary>
        private static string Encode(string value)
        {
            var encoded = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(value))
            {
                char c = (char)b;
                if (char.IsLetterOrDigit(c) && b < 128 || c == '-' || c == '.' || c == '_' || c == '~')
                    encoded.Append(c);
                else
                    encoded.Append('%').Append(b.ToString("X2"));
            }
            return encoded.ToString();
        }
    }
}
