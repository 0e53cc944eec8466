using System.Net;

namespace Belrabex.Utilities
{
    public static class WebRequestExtensions
    {
        /// <summary>
        /// Creates a request for the URL that sends the given User-Agent. An http or https URL
        /// gives an HttpWebRequest.
        /// </summary>
        public static WebRequest ToWebReq(this string url, string userAgent)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.UserAgent = userAgent;
            return request;
        }
    }
}
