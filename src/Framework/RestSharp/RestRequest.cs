/*
 * Collects the method, cookies, headers and single body that RestClient.Execute copies onto an
 * outgoing message.
 */
using System.Collections.Generic;

namespace Allevik.Framework.RestSharp
{
    public class RestRequest
    {
        public readonly string _httpMethod;
        public Dictionary<string, string> Cookies = new Dictionary<string, string>();
        public Dictionary<string, string> Headers = new Dictionary<string, string>();

        public RestRequest(string httpMethod)
        {
            _httpMethod = httpMethod;
        }

        public string ContentType { get; private set; }

        public string Content { get; private set; }

        public ParameterType ParameterType { get; private set; }

        /// <summary>
        /// TryAdd keeps the first value for a name, so a repeated cookie or header name is silently
        /// ignored.
        /// </summary>
        public void AddCookie(string name, string cookie)
        {
            Cookies.TryAdd(name, cookie);
        }

        public void AddHeader(string name, string value)
        {
            Headers.TryAdd(name, value);
        }

        /// <summary>
        /// Each call replaces content type, content and parameter type together, so only the last
        /// body set is sent.
        /// </summary>
        public void AddParameter(string contentType, string postData, ParameterType parameterType)
        {
            ContentType = contentType;
            Content = postData;
            ParameterType = parameterType;
        }
    }
}
