using System;
using System.Net;

namespace DataLinkSharedClasses
{
    /// <summary>
    /// A WebClient whose requests time out after <see cref="timeout"/> seconds.
    /// </summary>
    public class PLWebClient : WebClient
    {
        /// <summary>
        /// Seconds a request may take; 0 keeps WebClient's own timeout.
        /// </summary>
        public int timeout { get; set; }

        public PLWebClient(int seconds)
        {
            timeout = seconds;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            if (timeout > 0)
                request.Timeout = timeout * 1000;
            return request;
        }

        /// <summary>
        /// Downloads the url's body, trying up to retries times. Never throws: after the last failure
        /// it returns the error's text, since its callers run on worker threads.
        /// </summary>
        public string DownloadStringWithRetryOnError(string url, int retries)
        {
            string error = "";
            for (int attempt = 0; attempt < Math.Max(retries, 1); attempt++)
            {
                try
                {
                    return DownloadString(url);
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }
            }
            return error;
        }
    }
}
