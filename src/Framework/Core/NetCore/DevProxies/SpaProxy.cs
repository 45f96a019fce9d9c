using System.Net;
using Microsoft.AspNetCore.Http;

namespace Allevik.Framework.Core.NetCore.DevProxies;

/// <summary>
/// Forwards a request to another host and writes that host's answer back.
/// </summary>
internal static class SpaProxy
{
    // Hop-by-hop headers belong to one connection and are not passed on; Host names the new target.
    private static readonly HashSet<string> NotForwardedHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Connection", "Keep-Alive", "Proxy-Connection", "Transfer-Encoding", "TE", "Trailer", "Upgrade", "Host"
    };

    /// <summary>
    /// Sends method, path base + path + query string, headers and body to the base URI. Returns
    /// false, writing nothing, when the answer is 404 and proxy404s is false; otherwise true.
    /// </summary>
    public static async Task<bool> PerformProxyRequest(HttpContext context, HttpClient httpClient, Task<Uri> baseUriTask,
        CancellationToken applicationStoppingToken, bool proxy404s)
    {
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, applicationStoppingToken);
        var request = context.Request;
        var targetUri = new Uri(await baseUriTask, request.PathBase + request.Path + request.QueryString);
        using var requestMessage = new HttpRequestMessage(new HttpMethod(request.Method), targetUri);
        if (request.ContentLength > 0 || request.Headers.ContainsKey("Transfer-Encoding"))
        {
            requestMessage.Content = new StreamContent(request.Body);
        }

        foreach (var header in request.Headers.Where(x => !NotForwardedHeaders.Contains(x.Key)))
        {
            if (!requestMessage.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray()))
            {
                requestMessage.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray());
            }
        }

        using var responseMessage = await httpClient.SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead, cancellation.Token);
        if (responseMessage.StatusCode == HttpStatusCode.NotFound && !proxy404s)
        {
            return false;
        }

        context.Response.StatusCode = (int)responseMessage.StatusCode;
        foreach (var header in responseMessage.Headers.Concat(responseMessage.Content.Headers).Where(x => !NotForwardedHeaders.Contains(x.Key)))
        {
            context.Response.Headers[header.Key] = header.Value.ToArray();
        }

        await using var responseStream = await responseMessage.Content.ReadAsStreamAsync(cancellation.Token);
        await responseStream.CopyToAsync(context.Response.Body, cancellation.Token);
        return true;
    }
}
