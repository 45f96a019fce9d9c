/*
 * Serves HTML diagnostic pages for any request path that begins with /fwdev, ignoring case, and
 * passes every other request to the next middleware. The first path segment after that prefix
 * picks one of four handlers registered in the constructor. Each handler gathers rows, such as
 * assembly versions, request headers with host details, request-session properties or the user's
 * claims, and hands them to BuildTable. ProcessStatusPage then wraps the chosen table with styles
 * and a menu linking every handler key, renders it into one string and writes it out.
 */
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Allevik.Framework.Infrastructure.TypeFinders;
using System.Reflection;
using System.Text.Encodings.Web;

namespace Allevik.Framework.WebApp.Middleware;

public class DiagnositicMiddleware
{
    private RequestDelegate _next;
    public const string BASE_PATH = "/fwdev";
    public const string NavMenuStyles = @"
<style type=""text/css"">
ul.navmenu {
  display: block;
}

ul.navmenu > li {
  list-style: none;
  display: inline-block;
  margin-left: 15px;
}
</style>
";
    public static string TableStyles = @"
<style type=""text/css"">
html {
    font-family: sans-serif;    
    -ms-text-size-adjust: 100%;
    -webkit-text-size-adjust: 100%;
}

body {
    margin: 10px;
}
table {
    border-collapse: collapse;
    border-spacing: 0;
    font-size: 10px;
    width: 100%;
}
 
td,th {
    padding: 0;
}
 
.pure-table {
    border-collapse: collapse;
    border-spacing: 0;
    empty-cells: show;
    border: 1px solid #cbcbcb;
}
 
.pure-table caption {
    color: #000;
    font: italic 85%/1 arial,sans-serif;
    padding: 1em 0;
    text-align: center;
}
 
.pure-table td,.pure-table th {
    border-left: 1px solid #cbcbcb;
    border-width: 0 0 0 1px;
    margin: 0;
    overflow: visible;
    padding: .5em 1em;
}
 
.pure-table thead {
    background-color: #e0e0e0;
    color: #000;
    text-align: left;
    vertical-align: bottom;
}
 
.pure-table td {
    background-color: transparent;
}
 
.pure-table-odd td {
    background-color: #f2f2f2;
}
</style>
";
    /// <summary>
    /// Maps the first path segment after BASE_PATH to its page builder. The same keys become the
    /// menu links, so a key added here is both routable and listed. Lookups use the default,
    /// case-sensitive comparer.
    /// </summary>
    private Dictionary<string, Func<HttpContext, Task<IHtmlContent>>> _handlers = new Dictionary<string, Func<HttpContext, Task<IHtmlContent>>>();
    public DiagnositicMiddleware(RequestDelegate next)
    {
        _next = next;
        _handlers.TryAdd("ASSEMBLY_VERSIONS", AssemblyInfoResult);
        _handlers.TryAdd("HEHADER_INFO", HeaderInfo);
        _handlers.TryAdd("REQUEST_SESSION_INFO", RequestSessionInfo);
        _handlers.TryAdd("IDENTITY_INFO", IdentityInfo);
    }

    public async Task InvokeAsync(HttpContext context)
    {
        // The prefix test ignores case and is a plain StartsWith. So /FWDEV/IDENTITY_INFO, and any
        // other path beginning with /fwdev, is answered here and never reaches _next.
        if (context.Request.Path.HasValue &&
            context.Request.Path.Value.StartsWith(BASE_PATH, StringComparison.OrdinalIgnoreCase))
        {
            await ProcessStatusPage(context);
            return;
        }

        await _next.Invoke(context);
    }

    private async Task ProcessStatusPage(HttpContext context)
    {
        // Request.Path excludes PathBase, so cutting BASE_PATH.Length characters leaves the
        // remainder. Splitting that on / gives an empty first entry for the leading slash, which
        // the IsNotNullOrEmpty filter is there to drop. Example: /fwdev/IDENTITY_INFO/x yields the
        // key IDENTITY_INFO, while /fwdev alone yields no key.
        var pathArray = context.Request.Path.ToString().Substring(BASE_PATH.Length).Split("/").Where(x => x.IsNotNullOrEmpty()).ToList();
        IHtmlContent handlerResult = null;
        var handlerKey = pathArray.FirstOrDefault();
        // The key match is case-sensitive even though the prefix match is not, so
        // /fwdev/identity_info finds no handler. An unknown or missing key leaves handlerResult
        // null.
        if (handlerKey != null && _handlers.ContainsKey(handlerKey))
        {
            handlerResult = await _handlers[handlerKey]?.Invoke(context);
        }
        var htmlBuilder = new HtmlContentBuilder()
            .CreateHtmlPage()
            .AppendHtml(TableStyles)
            .AppendHtml(NavMenuStyles)
            .AppendHtml(NavMenu(context))
            .AppendHtml(handlerResult);

        using var stringWriter = new StringWriter();

        // HtmlEncoder.Default encodes text that was added with Append, such as table cells and the
        // Not Authenticated message. The style strings and markup added with AppendHtml pass
        // through unchanged. The reply is 200 text/html whether or not a handler matched.
        htmlBuilder.WriteTo(stringWriter, HtmlEncoder.Default);
        context.Response.ContentType = "text/html";
        context.Response.StatusCode = 200;
        await context.Response.WriteAsync(stringWriter.ToString(), context.RequestAborted);
    }

    private TagBuilder NavMenu(HttpContext httpContext)
    {
        // PathBase is prepended so the links still resolve when the app is mounted below a base
        // path. With PathBase /app, a link becomes /app/fwdev/IDENTITY_INFO.
        var basePath = httpContext.Request.PathBase.HasValue ? httpContext.Request.PathBase.Value : string.Empty;
        basePath += BASE_PATH;
        var divBuilder = new TagBuilder("div");
        var ulBuilder = new TagBuilder("ul");
        ulBuilder.AddCssClass("navmenu");
        foreach (var handlerEntry in _handlers)
        {
            var liBuilder = new TagBuilder("li");
            var aLinkBuilder = new TagBuilder("a");
            aLinkBuilder.Attributes.TryAdd("href", $"{basePath}/{handlerEntry.Key}");
            aLinkBuilder.InnerHtml.AppendHtml(handlerEntry.Key);
            liBuilder.InnerHtml.AppendHtml(aLinkBuilder);
            ulBuilder.InnerHtml.AppendHtml(liBuilder);
        }

        divBuilder.InnerHtml.AppendHtml(ulBuilder);
        return divBuilder;
    }

    public async Task<IHtmlContent> AssemblyInfoResult(HttpContext httpContext)
    {
        // The flag is true when the query has no all key. In that case the name filter below stays
        // on and true is passed to GetAssemblies. Adding ?all sets the flag false, clears the
        // filter and passes false.
        var allAssemblies = !httpContext.Request.Query.ContainsKey("all");
        string assemblyNameFilterPattern = @"^SCM|^Allevik";

        if (!allAssemblies)
        {
            assemblyNameFilterPattern = null;
        }

        var typeFinder = httpContext.RequestServices.GetRequiredService<ITypeFinder>();
        var assemblies = typeFinder.GetAssemblies(allAssemblies);
        var assemblyVersions = assemblies
            .Select(x =>
            {
                var assemblyName = x.GetName();
                return new { assemblyName.Name, assemblyName.Version, assemblyName.FullName };
            })
            .Where(x => x.Version > new Version(0, 0, 0, 0))
            .OrderBy(x => x.Name)
            .ToList();

        if (assemblyNameFilterPattern != null)
        {
            assemblyVersions = assemblyVersions.Where(x => System.Text.RegularExpressions.Regex.IsMatch(x.Name, assemblyNameFilterPattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase)).ToList();
        }

        // This object has the same property names, types and order as the projection above, so the
        // compiler treats it as the same anonymous type and Insert accepts it. Index 0 keeps the
        // runtime row first after sorting.
        assemblyVersions.Insert(0, new { Name = ".NET Runtime Version", Version = Environment.Version, FullName = ".NET Runtime Version" });
        await Task.CompletedTask;
        return BuildTable(assemblyVersions);
    }

    public async Task<IHtmlContent> IdentityInfo(HttpContext httpContext)
    {
        var user = httpContext.User;

        // Anonymous users, and identities that are not a ClaimsIdentity, get a plain text message
        // instead of a table.
        if (user.Identity.IsAuthenticated &&
            user.Identity is System.Security.Claims.ClaimsIdentity identity)
        {
            var claims = identity.Claims
            .Select(x => new { Key = x.Type, x.Value })
            .ToList();
            // OrderBy is stable, so several claims of the same type keep their original relative
            // order. Each claim gets its own row.
            claims = claims
                  .OrderBy(x => x.Key)
                  .ToList();

            await Task.CompletedTask;

            return BuildTable(claims);
        }

        return new StringHtmlContent("Not Authenticated");
    }

    public async Task<IHtmlContent> HeaderInfo(HttpContext httpContext)
    {
        var hostEnv = httpContext.RequestServices.GetRequiredService<IHostEnvironment>();
        // A header with several values shows them joined by commas in one row. The four request
        // and host rows added below are sorted in among the headers.
        var headerInfos = httpContext.Request.Headers
            .Select(x => new { x.Key, Value = string.Join(",", x.Value) })
            .ToList();

        headerInfos.Add(new { Key = "Request_Scheme", Value = httpContext.Request.Scheme });
        headerInfos.Add(new { Key = "Request_IsHttps", Value = httpContext.Request.IsHttps.ToString() });
        headerInfos.Add(new { Key = "ApplicationName", Value = hostEnv.ApplicationName });
        headerInfos.Add(new { Key = "EnvironmentName", Value = hostEnv.EnvironmentName });

        headerInfos = headerInfos
              .OrderBy(x => x.Key)
              .ToList();
        await Task.CompletedTask;

        return BuildTable(headerInfos);
    }

    public async Task<IHtmlContent> RequestSessionInfo(HttpContext httpContext)
    {
        var requestSessionKeyValues = new Dictionary<string, string>();
        var requestSession = httpContext.RequestServices.GetRequiredService<IRequestSession>();

        // Rows come from the public instance properties of the resolved service's runtime type,
        // not only those declared on IRequestSession. TryAdd keeps the first value if a name
        // repeats, and a null value renders as an empty cell.
        requestSession.GetType()
        .GetProperties(BindingFlags.Instance | BindingFlags.Public)
        .ForEach(p =>
        {
            requestSessionKeyValues.TryAdd(p.Name, p.GetValue(requestSession, null)?.ToString());
        });

        await Task.CompletedTask;

        return BuildTable(requestSessionKeyValues.ToList());
    }

    public static IHtmlContent BuildTable<T>(IList<T> records, string tableName = "Table")
    {
        var mainTagBuilder = new TagBuilder("fieldset");
        mainTagBuilder.InnerHtml.AppendTag("legend", tableName);
        // Columns come from the compile-time type T. For an anonymous row type, they follow its
        // declared property order, and a KeyValuePair gives Key and Value.
        var propertyInfos = typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public);
        var tableTagBuilder = new TagBuilder("table");

        tableTagBuilder.AddCssClass("pure-table");

        tableTagBuilder.InnerHtml.AppendHtml($"<thead><tr>{string.Join("", propertyInfos.Select(x => $"<th>{x.Name}</th>"))}</tr></thead>");

        for (int i = 0; i < records.Count; i++)
        {
            var item = records[i];
            var trTagBuilder = new TagBuilder("tr");
            // Even indexes get the shaded class, so rows 0, 2 and 4 (the first, third and fifth)
            // are shaded.
            if (i % 2 == 0)
            {
                trTagBuilder.AddCssClass("pure-table-odd");
            }
            foreach (var prop in propertyInfos)
            {
                // Cell text is added with Append, so it is HTML-encoded when written, and null
                // values become empty cells.
                trTagBuilder.AppendTag("td", prop.GetValue(item, null)?.ToString() ?? string.Empty);
            }
            tableTagBuilder.InnerHtml.AppendHtml(trTagBuilder);
        }

        mainTagBuilder.InnerHtml.AppendHtml(tableTagBuilder);

        return mainTagBuilder;
    }
}
