using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;

namespace Allevik.Framework.Extensions;

public static class HttpContextExtensions
{
    /// <summary>
    /// get target value from request header
    /// </summary>
    /// <param name="obj"></param>
    /// <param name="headerName">header key</param>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    public static T? GetHeaderValueAs<T>(this HttpContext obj, string headerName)
        => GetHeaderValueAsInternal<T>(obj.Request, headerName);

    /// <summary> 
    /// get target value from request header
    /// </summary>
    /// <param name="obj"></param>
    /// <param name="headerName">header key</param>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    public static T? GetHeaderValueAs<T>(this HttpRequest obj, string headerName)
        => GetHeaderValueAsInternal<T>(obj, headerName);


    /// <summary>
    /// get target value from request
    /// </summary>
    /// <param name="obj"></param>
    /// <param name="queryName"></param>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    public static T? GetQueryValueAs<T>(this HttpRequest obj, string queryName)
        => GetQueryValueAsInternal<T>(obj, queryName);

    /// <summary>
    /// get target value of cookie from request
    /// </summary>
    /// <param name="obj"></param>
    /// <param name="cookieName"></param>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    public static T? GetCookieValueAs<T>(this HttpContext obj, string cookieName)
        => GetCookieValueAs<T>(obj.Request.Cookies, cookieName);

    /// <summary>
    /// get target value of cookie from request
    /// </summary>
    /// <param name="obj"></param>
    /// <param name="cookieName"></param>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    public static T? GetCookieValueAs<T>(this IRequestCookieCollection obj, string cookieName)
    {
        // Empty or missing cookies give default(T). A value that cannot be converted to T throws
        // rather than returning default.
        string value = string.Empty;
        if (obj != null && obj.TryGetValue(cookieName, out value) && !string.IsNullOrEmpty(value))
        {
            return (T) Convert.ChangeType(value, typeof(T));
        }

        return default;
    }


    public static Task<string?> ReadBody(this HttpContext context)
        => ReadBody(context?.Request!);

    public static async Task<string?> ReadBody(this HttpRequest request)
    {
        if (request?.Body == null)
            return null;

        // Must run before reading, or a non-seekable body would be consumed and later middleware
        // would see it empty.
        await EnableRewindAsync(request);

        var encoding = GetRequestEncoding(request);
        var result = await ReadStreamAsync(request.Body, encoding);

        return result;
    }

    private static Encoding GetRequestEncoding(HttpRequest request)
    {
        var requestContentType = request.ContentType;
        // Uses the charset from Content-Type and falls back to UTF-8 when there is none.
        var mediaType = !string.IsNullOrEmpty(requestContentType) ? new MediaType(requestContentType) : default;
        var encoding = mediaType.Encoding ?? Encoding.UTF8;
        return encoding;
    }

    private static async Task EnableRewindAsync(HttpRequest request)
    {
        if (!request.Body.CanSeek)
        {
            request.EnableBuffering();
            // Draining pulls the whole body into the buffer so it can be seeked both ways.
            await request.Body.DrainAsync(CancellationToken.None);
            request.Body.Seek(0L, SeekOrigin.Begin);
        }
    }

    private static async Task<string> ReadStreamAsync(Stream stream, Encoding encoding)
    {
        // leaveOpen is true so disposing the reader does not close the request body.
        using var reader = new StreamReader(stream, encoding, true, 1024, true);
        stream.Seek(0, SeekOrigin.Begin);
        var result = await reader.ReadToEndAsync();
        // Rewinds again so the next reader starts at the beginning.
        stream.Seek(0, SeekOrigin.Begin);
        return result;
    }

    /// <summary>
    /// get target value from request header
    /// </summary>
    /// <param name="obj"></param>
    /// <param name="headerName">header key</param>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    private static T? GetHeaderValueAsInternal<T>(this HttpRequest obj, string headerName)
    {
        StringValues values = string.Empty;
        if (obj?.Headers?.TryGetValue(headerName, out values) == true &&
            !string.IsNullOrEmpty(values.ToString()))
        {
            // Several header values are joined by commas before the conversion, so a multi-value
            // header converts as one string.
            return (T) Convert.ChangeType(values.ToString(), typeof(T));
        }

        return default;
    }


    /// <summary>
    /// get target value of query from request
    /// </summary>
    /// <param name="obj"></param>
    /// <param name="queryName"></param>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    private static T? GetQueryValueAsInternal<T>(this HttpRequest obj, string queryName)
    {
        StringValues values = string.Empty;
        if (obj?.Query?.TryGetValue(queryName, out values) == true && !string.IsNullOrEmpty(values.ToString()))
        {
            // Same rules as the header lookup: empty gives default, and a failed conversion
            // throws.
            return (T) Convert.ChangeType(values.ToString(), typeof(T));
        }

        return default;
    }
}
