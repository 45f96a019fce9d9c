/*
 * Base HTTP client that sends JSON to a remote endpoint and returns the reply as text or as a
 * typed object. Every public verb goes through SendRequestToRemoteInternalAsync, which gets a
 * fresh client from CreateHttpClient, applies the optional header callback, serializes any body
 * with Newtonsoft.Json and returns the response text. The typed overloads then pass that text to
 * DeserializeObject. Both failed status codes and unreadable JSON are logged before the exception
 * reaches the caller.
 */
using System.Net.Http.Headers;
using System.Text;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Allevik.Framework.WebApp;

namespace Allevik.Framework.ApiClients;

public abstract class ApiClient : IApiClient
{
    private readonly ILogger _logger;

    /// <summary>
    /// A new settings object is built on every access, and the same settings are used both to
    /// serialize bodies and to deserialize replies, so an override changes both directions.
    /// </summary>
    protected virtual JsonSerializerSettings JsonSerializerSetting => new()
    {
        DateTimeZoneHandling = DateTimeZoneHandling.Unspecified,
    };

    /// <summary>
    /// Called once per request, and the client is disposed when that request ends, so an
    /// implementation must return a client that can be disposed after a single use.
    /// </summary>
    protected abstract HttpClient CreateHttpClient();

    protected ApiClient(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Typed Post and Get go through the virtual string overloads, so overriding those also changes
    /// the typed calls, while Put and Delete call the internal sender directly.
    /// </summary>
    public virtual async Task<TDataModel> PostAsync<TDataModel>(string actionName, object data = null, Action<HttpRequestHeaders> headerDecreator = null, CancellationToken cancellationToken = default)
    {
        var result = await PostAsync(actionName, data, headerDecreator, cancellationToken);
        return DeserializeObject<TDataModel>(result);
    }

    public virtual Task<string> PostAsync(string actionName, object data = null, Action<HttpRequestHeaders> headerDecreator = null, CancellationToken cancellationToken = default)
    {
        return SendRequestToRemoteInternalAsync(HttpMethod.Post, actionName, data, headerDecreator, cancellationToken);
    }

    public virtual async Task<TDataModel> GetAsync<TDataModel>(string actionName, Action<HttpRequestHeaders> headerDecreator = null, CancellationToken cancellationToken = default)
    {
        var result = await GetAsync(actionName, headerDecreator, cancellationToken);
        return DeserializeObject<TDataModel>(result);
    }

    public virtual Task<string> GetAsync(string actionName, Action<HttpRequestHeaders> headerDecreator = null, CancellationToken cancellationToken = default)
    {
        return SendRequestToRemoteInternalAsync(HttpMethod.Get, actionName, headerDecreator: headerDecreator, cancellationToken: cancellationToken);
    }

    public virtual async Task<TDataModel> PutAsync<TDataModel>(string actionName, object data = null, Action<HttpRequestHeaders> headerDecreator = null, CancellationToken cancellationToken = default)
    {
        var result = await SendRequestToRemoteInternalAsync(HttpMethod.Put, actionName, data, headerDecreator, cancellationToken);
        return DeserializeObject<TDataModel>(result);
    }

    public virtual async Task<TDataModel> DeleteAsync<TDataModel>(string actionName, object data = null, Action<HttpRequestHeaders> headerDecreator = null, CancellationToken cancellationToken = default)
    {
        var result = await SendRequestToRemoteInternalAsync(HttpMethod.Delete, actionName, data, headerDecreator, cancellationToken);
        return DeserializeObject<TDataModel>(result);
    }

    protected virtual async Task<string> SendRequestToRemoteInternalAsync(HttpMethod httpMethod, string actionName, object data = null, Action<HttpRequestHeaders> headerDecreator = null, CancellationToken cancellationToken = default)
    {
        using var httpClient = CreateHttpClient();
        // The headers are set on this request's own client, so they do not carry over to later
        // calls.
        headerDecreator?.Invoke(httpClient.DefaultRequestHeaders);

        // actionName is used as the request URI, so a relative value needs a BaseAddress on the
        // created client.
        var request = new HttpRequestMessage(httpMethod, actionName);
        // When data is null no content is attached, and GET never passes data.
        if (data is not null)
        {
            var jsonContent = JsonSerializeObject(data);
            _logger.LogDebug(jsonContent);
            request.Content = new StringContent(jsonContent, Encoding.UTF8, ContentTypes.JSON_CONTENT_TYPE);
        }

        var response = await httpClient.SendAsync(request, cancellationToken);
        if (response.IsSuccessStatusCode is false)
        {
            // This is logged before EnsureSuccessStatusCode throws, and a null body is logged as
            // an empty JSON object.
            _logger.LogError($"远程请求未成功, HttpCode:{response.StatusCode} Url:{actionName} Method:{httpMethod.Method} PostBody:{JsonSerializeObject(data ?? new { })}");
        }

        response.EnsureSuccessStatusCode();

        return await response.Content.ReadAsStringAsync();
    }

    protected virtual string JsonSerializeObject(object data)
    {
        return JsonConvert.SerializeObject(data, JsonSerializerSetting);
    }

    protected virtual T DeserializeObject<T>(string jsonContent)
    {
        try
        {
            return JsonConvert.DeserializeObject<T>(jsonContent, JsonSerializerSetting);
        }
        catch
        {
            // The raw reply is logged, and then the original exception is rethrown with its stack
            // trace intact.
            _logger.LogWarning("返回的数据反序列化错误, 返回的原数据:" + jsonContent);
            throw;
        }
    }
}
