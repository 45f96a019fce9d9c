using System.Text.RegularExpressions;
using System.Web;
using Allevik.Framework.Security.InputValidations;

namespace Allevik.FrameWorkCore.Middleware;

public class QueryStringXssAttackInspectMiddleware
{
    private readonly RequestDelegate _next;

    public QueryStringXssAttackInspectMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        if (context.Request.QueryString.HasValue)
        {
            // The string is decoded in three layers: URL, then HTML entities, then backslash
            // escapes. This lets encoded script tags still match. Regex.Unescape throws on a
            // malformed escape such as a trailing backslash, and that also ends the request with
            // an exception.
            string decodedQueryString = HttpUtility.UrlDecode(context.Request.QueryString.Value!);
            decodedQueryString = HttpUtility.HtmlDecode(decodedQueryString);
            decodedQueryString = Regex.Unescape(decodedQueryString);
            XssAttack(context, decodedQueryString);
        }
        await _next.Invoke(context);
    }

    /// <summary>
    /// The first rule that matches throws a plain Exception, which rejects the request before _next
    /// runs.
    /// </summary>
    private static void XssAttack(HttpContext context, string decodedQueryString)
    {
        if (Regex.IsMatch(decodedQueryString, @"(<[\s\S]*?script[\s\S]*?script>)", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled))
        {
            throw new Exception("检测到XSS攻击,值中包含script标签");
        }
        if (Regex.IsMatch(decodedQueryString, @"</script>", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled))
        {
            throw new Exception("检测到XSS攻击,参数中不能含有</script>标签");
        }
        if (Regex.IsMatch(decodedQueryString, @"('-[^'-]*-')", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled))
        {
            throw new Exception("检测到XSS攻击,参数中不能成对出现'-与-'");
        }
        // The first pattern catches quoted text containing a listed name. The second catches call
        // syntax such as alert( even without quotes.
        if (Regex.IsMatch(decodedQueryString, @"['""][^'""]*?(prompt|alert|confirm|eval|setTimeout|setInterval|Function|document)[^'""]*?['""]", RegexOptions.IgnoreCase) || Regex.IsMatch(decodedQueryString, @"(prompt|alert|confirm|eval|setTimeout|setInterval)\s*\(", RegexOptions.IgnoreCase))
        {
            throw new Exception("检测到XSS攻击, JavaScript危险函数");
        }
        foreach (KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues> keyValue in context.Request.Query)
        {
            string str = HttpUtility.UrlDecode(keyValue.Value.ToString());
            // Each value is URL-decoded once more and checked on its own. Empty values are
            // skipped.
            if (!string.IsNullOrEmpty(str) && CrossSiteScriptingValidation.IsDangerousString(str, out int matchIndex))
            {
                // The value is HTML-encoded before going into the message, so echoing the message
                // does not re-emit markup.
                throw new Exception("检测到XSS攻击, 异常的值[" + HttpUtility.HtmlEncode(str) + "]");
            }
        }
    }
}
