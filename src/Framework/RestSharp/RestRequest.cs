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

        public void AddCookie(string v, string cookie)
        {
            Cookies.TryAdd(v, cookie);
        }

        public void AddHeader(string v1, string v2)
        {
            Headers.TryAdd(v1, v2);
        }

        public void AddParameter(string v, string postData, ParameterType requestBody)
        {
            ContentType = v;
            Content = postData;
            ParameterType = requestBody;
        }
    }
}
