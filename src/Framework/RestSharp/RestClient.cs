/*
 * Sends one synchronous HTTP request described by a RestRequest to a fixed URI and wraps the
 * outcome in a RestResponse. Each Execute call takes a client from the root provider's
 * IHttpClientFactory, copies cookies, headers, body and method onto a new message, and blocks
 * until the body is read.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Allevik.Framework.HttpClients;

namespace Allevik.Framework.RestSharp
{
    public class RestClient
    {
        private readonly System.Uri requestUri;

        /// <summary>
        /// Given in seconds; zero or less keeps the factory client's own timeout.
        /// </summary>
        public int Timeout { get; set; } = 180;

        public RestClient(string url)
        {
            requestUri = new System.Uri(url);
        }

        public RestResponse Execute(RestRequest request)
        {
            // https://learn.microsoft.com/zh-cn/aspnet/web-api/overview/advanced/calling-a-web-api-from-a-net-client
            using (var client = AllevikContexts.Context.RootServiceProvider.GetRequiredService<IHttpClientFactory>().CreateClient(NamedHttpClients.Default))
            // A message can be sent once, so each call builds its own.
            using (var requestMessage = new HttpRequestMessage { RequestUri = requestUri })
            {
                if (Timeout > 0)
                    client.Timeout = System.TimeSpan.FromSeconds(Timeout);

                // All cookies go into one Cookie header as name=value pairs joined by semicolons,
                // for example "a=1;b=2".
                requestMessage.Headers.TryAddWithoutValidation("Cookie", string.Join(";", request.Cookies.Select(x => x.Key + "=" + x.Value)));
                foreach (var kv in request.Headers)
                {
                    requestMessage.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
                }

                // A body is attached only for RequestBody parameters with non-null content,
                // encoded as UTF-8.
                if (request.ParameterType == ParameterType.RequestBody && request.Content != null)
                    requestMessage.Content = new StringContent(request.Content, Encoding.UTF8, request.ContentType);

                requestMessage.Method = new HttpMethod(request._httpMethod);
                try
                {
                    // Error status codes do not throw here; they come back as a normal response
                    // carrying their status and content.
                    HttpResponseMessage httpResponseMessage =
                        client.SendAsync(requestMessage).GetAwaiter().GetResult();
                    return new RestResponse(httpResponseMessage)
                    {
                        StatusCode = httpResponseMessage.StatusCode,
                        Content = httpResponseMessage.Content.ReadAsStringAsync().GetAwaiter().GetResult()
                    };
                }
                catch (HttpRequestException e)
                {
                    // Only HttpRequestException becomes a response, with no HttpResponseMessage
                    // and a status that may be null; other exceptions reach the caller.
                    return new RestResponse()
                    {
                        StatusCode = e.StatusCode,
                        ErrorMessage = e.FullMessage(),
                    };
                }
            }
        }
    }
}
