using System.Text.RegularExpressions;
using System.Web;
using Allevik.Framework.Security.InputValidations;

namespace Allevik.FrameWorkCore.Middleware;

/// <summary>
/// 通过简单的正则表达式来遍历QueryString中的参数来验证是否存在XSS攻击
/// </summary>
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
            var decodedQueryString = HttpUtility.UrlDecode(context.Request.QueryString.Value)!;
            decodedQueryString = HttpUtility.HtmlDecode(decodedQueryString);
            decodedQueryString = Regex.Unescape(decodedQueryString); // 解码Unicode编码
            // Any throw inside XssAttack skips _next, so no later middleware or endpoint sees the
            // request.
            XssAttack(context, decodedQueryString);
        }
        await _next(context);
    }

    private static void XssAttack(HttpContext context, string decodedQueryString)
    {
        // script 危险字符
        if (Regex.IsMatch(decodedQueryString, @"(<[\s\S]*?script[\s\S]*?script>)", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled))
        {
            throw new Exception("检测到XSS攻击,值中包含script标签");
        }
        if (Regex.IsMatch(decodedQueryString, @"</script>", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled))
        {
            throw new Exception("检测到XSS攻击,参数中不能含有</script>标签");
        }

        // 验证链接携带的字符串参数中是否存在危险JS字符
        if (Regex.IsMatch(decodedQueryString, @"('-[^'-]*-')", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled))
        {
            throw new Exception("检测到XSS攻击,参数中不能成对出现'-与-'");
        }
        // Either test is enough to reject the request. The first is a quoted string that mentions
        // one of these names, such as "eval". The second is a call such as alert ( with optional
        // spaces. Case is ignored, so Document or ALERT( also match.
        if (Regex.IsMatch(decodedQueryString, @"['""][^'""]*?(prompt|alert|confirm|eval|setTimeout|setInterval|Function|document)[^'""]*?['""]", RegexOptions.IgnoreCase) ||
            Regex.IsMatch(decodedQueryString, "(prompt|alert|confirm|eval|setTimeout|setInterval)\\s*\\(", RegexOptions.IgnoreCase))
        {
            throw new Exception("检测到XSS攻击, JavaScript危险函数");
        }


        foreach (var item in context.Request.Query)
        {
            var value = item.Value;
            // StringValues.ToString joins repeated keys with commas, so ?a=1&a=2 is checked as
            // "1,2".
            var str = HttpUtility.UrlDecode(value.ToString());
            if (str.IsNotNullOrEmpty() && CrossSiteScriptingValidation.IsDangerousString(str, out _))
                throw new Exception("检测到XSS攻击, 异常的值[" + HttpUtility.HtmlEncode(str) + "]");
        }
    }
}
