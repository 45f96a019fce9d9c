/*
 * Holds the result of RestClient.Execute. The parameterless constructor serves failed sends and
 * leaves HttpResponseMessage null, and StatusCode is nullable because such failures may carry no
 * status.
 */
using System.Net;
using System.Net.Http;

namespace Allevik.Framework.RestSharp
{
    public class RestResponse : IRestResponse
    {
        public RestResponse()
        {

        }
        public RestResponse(HttpResponseMessage httpResponseMessage)
        {
            HttpResponseMessage = httpResponseMessage;
        }

        public HttpResponseMessage HttpResponseMessage { get; }

        public HttpStatusCode? StatusCode { get; set; }
        public string Content { get; set; }
        public string ErrorMessage { get; set; }
    }
}
