/*
 * Defines the request and response messages that carry HTTP-style calls through the server object
 * message path, and RESTException. MockCloud turns a RESTException into the REST reply, using its
 * Response when one is set.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Linq.Expressions;

namespace LORVIBEX.ServerObjects
{
    public class RESTException : Exception
    {
        public RESTResponseMessage Response;
        public RESTException(RESTResponseMessage res)
        {
            this.Response = res;
        }

        public RESTException()
        {

        }
    }


    public class RESTRequestMessage : ServerObjectMessage
    {
        public Dictionary<string, List<string>> Headers;
        /// <summary>
        /// The defaults are an empty body, the JSON content type and GET, so a request sets only
        /// what differs. Headers and Uri start null.
        /// </summary>
        public string Body = String.Empty;
        public string ContentType = "application/json";
        public string Method = "GET";
        public Uri Uri;
    }


    public class RESTResponseMessage : ServerObjectMessage
    {
        public Dictionary<string, List<string>> Headers;
        public string Body = String.Empty;
        public string ContentType = "application/json";
        /// <summary>
        /// The status defaults to 200 OK, so a response built with no fields set reports success.
        /// </summary>
        public System.Net.HttpStatusCode httpStatusCode = System.Net.HttpStatusCode.OK;
    }
}
