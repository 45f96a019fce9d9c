/*
 * Helpers for the diagnostic page markup. AppendTag wraps text in a new element, adding it with
 * Append so it is encoded on output, and returns the builder for chaining. The TagBuilder overload
 * nests that element inside the tag, for example a cell inside a row. CreateHtmlPage appends an
 * html element holding empty head and body tags.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;

namespace Allevik.Framework.WebApp.Middleware;

internal static class HtmlContentExtensions
{
    internal static IHtmlContent AppendTag(this IHtmlContentBuilder builder, string tag, string content)
    {
        var tagBuilder = new TagBuilder(tag);
        tagBuilder.InnerHtml.Append(content);
        builder.AppendHtml(tagBuilder);
        return builder;
    }

    internal static IHtmlContent AppendTag(this TagBuilder builder, string tag, string content)
    {
        builder.InnerHtml.AppendTag(tag, content);
        return builder;
    }

    internal static IHtmlContentBuilder CreateHtmlPage(this IHtmlContentBuilder builder)
    {
        var htmlTag = new TagBuilder("html");
        var headTag = new TagBuilder("head");
        htmlTag.InnerHtml.AppendHtml(headTag);
        var bodyTag = new TagBuilder("body");
        htmlTag.InnerHtml.AppendHtml(bodyTag);
        builder.AppendHtml(htmlTag);
        return builder;
    }
}
