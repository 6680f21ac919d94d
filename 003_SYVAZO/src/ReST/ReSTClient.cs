using System;
using System.Net;

namespace SYVAZO.ReST
{
    /// <summary>
    /// A WebClient for JSON services: every request carries the cookie container, the user agent,
    /// a JSON content type and, once set, a bearer token.
    /// </summary>
    public class ReSTClient : WebClient
    {
        protected CookieContainer _cookies;

        public ReSTClient(CookieContainer cookies, string userAgent)
        {
            _cookies = cookies;
            Headers[HttpRequestHeader.UserAgent] = userAgent;
            Headers[HttpRequestHeader.ContentType] = "application/json";
        }

        public void SetBearerToken(string token)
        {
            Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            if (request is HttpWebRequest http)
            {
                http.CookieContainer = _cookies;
            }
            return request;
        }
    }
}
