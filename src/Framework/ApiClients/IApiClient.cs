/*
 * Contract for JSON-over-HTTP calls. POST and GET come in both raw-string and typed forms, while
 * PUT and DELETE are typed only. Each call takes an optional header callback and a cancellation
 * token.
 */
using System.Net.Http.Headers;

namespace Allevik.Framework.ApiClients;

/// <summary>
/// ApiClient implements every member. actionName is the request URI given to the HTTP client, and
/// data defaults to null, which means no request body; GET has no data parameter at all.
/// </summary>
public interface IApiClient
{
    /// <summary>
    /// post请求
    /// </summary>
    Task<TDataModel> PostAsync<TDataModel>(string actionName, object data = null, Action<HttpRequestHeaders> headerDecreator = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// post请求
    /// </summary>
    Task<string> PostAsync(string actionName, object data = null, Action<HttpRequestHeaders> headerDecreator = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// get请求
    /// </summary>
    Task<TDataModel> GetAsync<TDataModel>(string actionName, Action<HttpRequestHeaders> headerDecreator = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// get请求
    /// </summary>
    Task<string> GetAsync(string actionName, Action<HttpRequestHeaders> headerDecreator = null, CancellationToken cancellationToken = default);


    /// <summary>
    /// put请求
    /// </summary>
    Task<TDataModel> PutAsync<TDataModel>(string actionName, object data = null, Action<HttpRequestHeaders> headerDecreator = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// delete请求
    /// </summary>
    Task<TDataModel> DeleteAsync<TDataModel>(string actionName, object data = null, Action<HttpRequestHeaders> headerDecreator = null, CancellationToken cancellationToken = default);
}
