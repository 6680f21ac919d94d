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
        protected string _userAgent;

        public ReSTClient(CookieContainer cookies, string userAgent)
        {
            _cookies = cookies;
            _userAgent = userAgent;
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
                http.UserAgent = _userAgent;
                http.ContentType = "application/json";
            }
            return request;
        }
    }
}
