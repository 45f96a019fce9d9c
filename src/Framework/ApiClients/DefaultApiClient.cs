/*
 * Concrete API client that gets each request's HttpClient from an injected IHttpClientFactory.
 */
using Microsoft.Extensions.Logging;

namespace Allevik.Framework.ApiClients;

public class DefaultApiClient : ApiClient, IDefaultApiClient
{
    public IHttpClientFactory HttpClientFactory { get; }

    public DefaultApiClient(IHttpClientFactory httpClientFactory, ILogger<DefaultApiClient> logger)
        : base(logger)
    {
        HttpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// Creates an unnamed factory client for every call, and ApiClient disposes it after that one
    /// request.
    /// </summary>
    protected override HttpClient CreateHttpClient() => HttpClientFactory.CreateClient();
}
