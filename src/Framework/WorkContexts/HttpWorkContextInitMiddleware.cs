using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Allevik.Framework.WorkContexts;

using Allevik.Framework;

/// <summary>
/// Init Work Context as soon as possible, normally in the Configrue stack for Startup.
/// </summary>
public class HttpWorkContextInitMiddleware
{
    private readonly RequestDelegate _next;

    public HttpWorkContextInitMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        // The name is "TraceIdentifier:Path", e.g. "abc:/orders". It is attached before _next so
        // downstream middleware and endpoints can resolve it.
        context.RequestServices.AttachWorkContextForCurrentScope(
            $"{context.TraceIdentifier}:{context.Request.Path}");


        try
        {
            await _next(context);
        }
        finally
        {
            // Runs even when later middleware throws, so a work context never outlives its
            // request.
            context.RequestServices.DisposeCurrentWorkContext();
        }
    }

}

public class WorkContextItemsKeys
{
    public const string LU = "LU";                     // 为了投产方便, 一旦失控就验证LoginUser，恢复回去
    public const string TenantManagerUser = "TenantManagerUser";  // 为了投产方便, 一旦失控就验证LoginUser，恢复回去
    public const string MobileUser = "MobileUser";     // 为了投产方便, 一旦失控就验证LoginUser，恢复回去
    public const string APP_USER_SSID = "APP_USER_SSID";// 为了投产方便, 一旦失控就验证LoginUser，恢复回去
    /// <summary>
    /// Has the same string value as APP_USER_SSID, so both keys address the same item.
    /// </summary>
    public const string TOKEN = "APP_USER_SSID";// 为了投产方便, 一旦失控就验证LoginUser，恢复回去
}
